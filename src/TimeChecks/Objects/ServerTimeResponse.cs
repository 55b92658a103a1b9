/*
 * The shape of the server-time reply. TimeSyncChecker reads only Data, never Status or Type.
 */
namespace TALDANIX.Check.Server.TimeChecks.Objects
{
    public class ServerTimeResponse
    {
        public string? Status { get; set; }
        public string? Type { get; set; }
        public ServerTimeData? Data { get; set; }
    }
}
