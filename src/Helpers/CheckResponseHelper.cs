/*
 * Checks report through these methods: each one writes its status to the file log and then, apart
 * from the start call, returns a CheckResult for the check to hand back.
 */
using TALDANIX.Check.Common.Enums;
using TALDANIX.Check.Server.Loggers;

namespace TALDANIX.Check.Server.Helpers
{
    /// <summary>
    /// Logs a check's status and builds the matching CheckResult.
    /// </summary>
    public static class CheckResponseHelper
    {
        public static async Task StartedResponseAsync(string checkName)
        {
            await FileLogger.LogMessageAsync(checkName, eCheckStatus.Started);
        }

        public static async Task<CheckResult> PassedResponseAsync(string checkName)
        {
            await FileLogger.LogMessageAsync(checkName, eCheckStatus.Passed);
            return new CheckResult(eCheckStatus.Passed);
        }

        /// <summary>
        /// The status is passed through unchanged, so this one method serves both Error and
        /// Critical outcomes; the message key is logged in place of a check name and also becomes
        /// the result's message.
        /// </summary>
        public static async Task<CheckResult> ErrorResponseAsync(eCheckStatus status, string messageKey)
        {
            await FileLogger.LogMessageAsync(messageKey, status);
            return new CheckResult(status, messageKey);
        }

        public static async Task<CheckResult> CanceledResponseAsync(string checkName)
        {
            await FileLogger.LogMessageAsync(checkName, eCheckStatus.Canceled);
            return new CheckResult(eCheckStatus.Canceled);
        }
    }
}
