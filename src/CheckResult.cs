/*
 * Pairs the status of a check with an optional message. The message defaults to null when none is
 * given.
 */
using TALDANIX.Check.Common.Enums;

namespace TALDANIX.Check.Server
{
    public class CheckResult
    {
        public eCheckStatus Status { get; set; }
        public string? Message { get; set; }

        public CheckResult(eCheckStatus status, string? message = null)
        {
            Status = status;
            Message = message;
        }
    }
}
