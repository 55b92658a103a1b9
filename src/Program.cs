/*
 * Picks one network adapter, runs a fixed sequence of checks against it while printing each
 * outcome, then writes the log file and prints its path. The network checks share one
 * NetworkConnectivityChecker, and later checks rely on results that earlier ones leave on it, so
 * the array order matters. Exit code 1 means no adapter was found. Code 0 is returned once every
 * check has run, whatever their results.
 */
using TALDANIX.Check.Common.Enums;
using TALDANIX.Check.Common.Helpers;
using TALDANIX.Check.Server.LocalNetworkChecks;
using TALDANIX.Check.Server.Loggers;
using TALDANIX.Check.Server.TimeChecks;
using System.Net.NetworkInformation;

namespace TALDANIX.Check.Server
{
    /// <summary>
    /// Runs every check once against one network adapter and writes the log file.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The log file is created before anything else, so the no-adapter path below also has
            // a log to write.
            FileLogger.CreateLogFile();

            // The adapter is the first argument, else the first one that is up and has a gateway.
            string? networkInterfaceId = args.FirstOrDefault() ??
                                         NetworkInterface.GetAllNetworkInterfaces()
                                                         .FirstOrDefault(x => x.OperationalStatus == OperationalStatus.Up &&
                                                                              x.GetIPProperties().GatewayAddresses.Any())?.Id;
            if (networkInterfaceId is null)
            {
                await FileLogger.WriteAllTextToFile(false);
                Console.WriteLine(FileLogger.LogFilePath);
                return 1;
            }

            using CancellationTokenSource cancellationTokenSource = new();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the process alive, so the running check sees the token
                // canceled; every later check in the loop gets the same canceled token.
                e.Cancel = true;
                cancellationTokenSource.Cancel();
            };

            NetworkConnectivityChecker networkChecker = new(networkInterfaceId);
            // The carriage return rewrites one console line as the rate rises; a rate of 0.5
            // prints as a whole percentage with no line break, while a rate of 1 also ends the
            // line.
            networkChecker.ConnectionQualityRateUpdated += rate => Console.Write($"\rConnection quality: {rate:P0}{(rate >= 1 ? "\n" : "")}");

            Func<CancellationToken, Task<CheckResult>>[] checks =
            {
                networkChecker.CheckDefaultGatewayIsSetAsync,
                networkChecker.CheckDnsServersAreSetAsync,
                networkChecker.CheckDefaultGatewayPingableAsync,
                networkChecker.CheckDnsServersPingableAsync,
                networkChecker.CallCheckIfPublicDnsResponsesAsync,
                networkChecker.CallCheckIfTaldanixDnsResponsesAsync,
                networkChecker.CheckTaldanixServersPingableAsync,
                networkChecker.CheckConnectionQualityForPacketLossAsync,
                networkChecker.CheckStealthModeAsync,
                new TimeSyncChecker().IsLocalTimeSynchronizedAsync
            };

            foreach (Func<CancellationToken, Task<CheckResult>> check in checks)
            {
                CheckResult result = await check(cancellationTokenSource.Token);
                // Each line shows the delegate's method name, the status description and the
                // message, for example CheckDefaultGatewayIsSetAsync: Passed followed by the
                // message when there is one.
                Console.WriteLine($"{check.Method.Name}: {EnumHelper<eCheckStatus>.GetDescription(result.Status)} {result.Message}");
            }

            await FileLogger.WriteAllTextToFile(true);
            Console.WriteLine(FileLogger.LogFilePath);
            return 0;
        }
    }
}
