using System.ComponentModel;

namespace TALDANIX.Check.Common.Enums
{
    /// <summary>
    /// Status of a diagnostic check; the description is what the log prints in upper case.
    /// </summary>
    public enum eCheckStatus
    {
        [Description("Started")]
        Started,
        [Description("Passed")]
        Passed,
        [Description("Error")]
        Error,
        [Description("Critical")]
        Critical,
        [Description("Canceled")]
        Canceled
    }
}
