/*
 * Checks that the local clock is within an hour of the vendor portal's server time. It sends one
 * GET with JSON accept and API-version headers and parses the reply into ServerTimeResponse. It
 * then subtracts DateTime.UtcNow from the server time. A non-success reply or any exception ends
 * as a Critical result.
 */
using TALDANIX.Check.Common.Enums;
using TALDANIX.Check.Server.Helpers;
using TALDANIX.Check.Server.Loggers;
using TALDANIX.Check.Server.TimeChecks.Objects;
using Newtonsoft.Json;
using RestSharp;

namespace TALDANIX.Check.Server.TimeChecks
{
    public class TimeSyncChecker
    {
        private const string SERVER_TIME_API_URL = "https://portal.vendor.example:443/api/server-time";
        /// <summary>
        /// The allowed gap applies in either direction. A server time 45 minutes ahead gives 0.75
        /// hours and passes, while one 90 minutes behind gives 1.5 hours and fails.
        /// </summary>
        private const double MAX_TIME_DIFFERENCE_HOURS = 1d;
        private const string API_VERSION_HEADER_NAME = "Api-Version";
        private const string API_VERSION_HEADER_VALUE = "2";
        private const string ACCEPT_HEADER_NAME = "accept";

        public async Task<CheckResult> IsLocalTimeSynchronizedAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckDateTime");
            CheckResult result = new(eCheckStatus.Canceled);

            try
            {
                using RestClient client = new(new RestClientOptions(SERVER_TIME_API_URL));
                RestRequest request = new RestRequest()
                               .AddHeader(ACCEPT_HEADER_NAME, "application/json")
                               .AddHeader(API_VERSION_HEADER_NAME, API_VERSION_HEADER_VALUE);

                // The token goes to the request, so a cancellation throws into the catch and is
                // logged, and the final return then reports Canceled.
                RestResponse response = await client.GetAsync(request, token);
                if (!response.IsSuccessful)
                {
                    // Logs the transport error and the raw body, then returns before the closing
                    // cancellation test.
                    await FileLogger.LogMessageAsync($"{response.ErrorException} \n{response.Content}", "CheckDateTime");
                    return await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "TimeSynchronizedFail");
                }

                // Every step of the parse is forced non-null. A missing body, unparsable JSON or
                // missing Data throws into the catch and ends as Critical.
                TimeSpan difference = JsonConvert.DeserializeObject<ServerTimeResponse>(response.Content!)!.Data!.DateTime - DateTime.UtcNow;
                result = Math.Abs(difference.TotalHours) <= MAX_TIME_DIFFERENCE_HOURS ?
                         await CheckResponseHelper.PassedResponseAsync("CheckDateTime") :
                         await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "TimeSynchronizedFail");
            }
            catch (Exception ex)
            {
                await FileLogger.LogExceptionAsync(ex, "CheckDateTime");
                result = await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "TimeSynchronizedFail");
            }

            return token.IsCancellationRequested ? await CheckResponseHelper.CanceledResponseAsync("CheckDateTime") : result;
        }
    }
}
