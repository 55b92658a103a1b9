/*
 * Collects log lines in one static StringBuilder, and on each call rewrites the whole log file
 * with everything collected so far. CreateLogFile must run first to set LogFilePath, because the
 * logging methods write to that path directly. Check names are keys into the ServerMessages
 * resources, and every lookup uses the en-US culture. WriteAllTextToFile does a final write,
 * optionally noting that tests never started, and then empties the buffer.
 */
using TALDANIX.Check.Common.Enums;
using TALDANIX.Check.Common.Helpers;
using TALDANIX.Check.Server.Resources;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Text;

namespace TALDANIX.Check.Server.Loggers
{
    public static class FileLogger
    {
        private static readonly ResourceManager resourceManager = new(typeof(ServerMessages).FullName!, Assembly.GetExecutingAssembly());
        /// <summary>
        /// The buffer grows with every message until ClearLogMessages replaces it.
        /// </summary>
        private static StringBuilder logStringBuilder = new StringBuilder();
        /// <summary>
        /// The format gives fourteen digits of local time down to the second. Two calls to
        /// CreateLogFile within one second therefore produce the same path.
        /// </summary>
        private const string DATETIME_FORMAT = "yyyyMMddHHmmss";
        private const int NO_DATA_FOUND_ERROR_CODE = 11004;
        private const int CONNECTION_FAILURE_ERROR_CODE = 10060;
        private const string FAILED_TEST_START_MESSAGE = "Failed to start tests because no network adapter is available to run the tests.\n" +
                                                         "Ensure that at least one network adapter/gateway is configured and active when the application is launched.";

        public static string LogFilePath { get; private set; }

        public static async Task LogMessageAsync(string checkName, eCheckStatus checkStatus)
        {
            // The check name is looked up as a resource key, and the status's description is
            // upper-cased after it.
            logStringBuilder.AppendLine($"{DateTime.Now} - {resourceManager.GetString(checkName, new System.Globalization.CultureInfo("en-US"))} {EnumHelper<eCheckStatus>.GetDescription(checkStatus).ToUpper()}.\n");
            // WriteAllTextAsync replaces the file, so each call writes the full accumulated log,
            // not just the new line.
            await File.WriteAllTextAsync(LogFilePath, logStringBuilder.ToString());
        }

        public static async Task LogMessageAsync(string message, string checkName)
        {
            // Null or empty messages are dropped without touching the buffer or the file.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            logStringBuilder.AppendLine($"{DateTime.Now} - {resourceManager.GetString(checkName, new System.Globalization.CultureInfo("en-US"))} \n{message}\n");
            await File.WriteAllTextAsync(LogFilePath, logStringBuilder.ToString());
        }

        public static async Task LogExceptionAsync(Exception exception, string checkName)
        {
            // Socket errors are logged with a resource message chosen by error code instead of the
            // exception text, while other exceptions keep their own message. Both paths go through
            // LogMessageAsync, which adds the check name.
            if (exception is SocketException sex)
            {
                switch (sex.ErrorCode)
                {
                    case CONNECTION_FAILURE_ERROR_CODE:
                        await LogMessageAsync(resourceManager.GetString("ConnectionFailureException", new System.Globalization.CultureInfo("en-US")) + " \n" + sex.StackTrace, checkName);
                        break;
                    case NO_DATA_FOUND_ERROR_CODE:
                        await LogMessageAsync(resourceManager.GetString("NoDataFoundInHostException", new System.Globalization.CultureInfo("en-US")) + " \n" + sex.StackTrace, checkName);
                        break;
                    default:
                        await LogMessageAsync(resourceManager.GetString("HostNameException", new System.Globalization.CultureInfo("en-US")) + " \n" + sex.StackTrace, checkName);
                        break;
                }
            }
            else
            {
                await LogMessageAsync(exception.Message + " \n" + exception.StackTrace, checkName);
            }
        }

        public static async Task WriteAllTextToFile(bool areTestsStarted)
        {
            try
            {
                // An empty file is created if needed, and the writer is closed before the write
                // below.
                if (!File.Exists(LogFilePath))
                {
                    StreamWriter sw = File.CreateText(LogFilePath);
                    sw.Flush();
                    sw.Close();
                }

                if (!areTestsStarted)
                {
                    logStringBuilder.AppendLine($"{DateTime.Now} - {FAILED_TEST_START_MESSAGE}\n");
                }

                await File.WriteAllTextAsync(LogFilePath, logStringBuilder.ToString());

                ClearLogMessages();
            }
            catch (Exception)
            {
            }
        }

        public static void CreateLogFile()
        {
            string dateTime = DateTime.Now.ToString(DATETIME_FORMAT);
            // The file is placed in the process's current directory and named with the timestamp
            // from DATETIME_FORMAT.
            LogFilePath = Path.Combine(Environment.CurrentDirectory, string.Format("TALDANIX.Check-{0}.txt", dateTime));

            if (!Directory.Exists(Environment.CurrentDirectory))
            {
                Directory.CreateDirectory(Environment.CurrentDirectory);
            }
        }
        /// <summary>
        /// The buffer is replaced with a new instance rather than cleared.
        /// </summary>
        public static void ClearLogMessages() => logStringBuilder = new StringBuilder();

    }
}
