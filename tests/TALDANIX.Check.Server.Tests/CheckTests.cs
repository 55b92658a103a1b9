/*
 * Runs each check against real adapters and asserts the status and message key it returns,
 * including the failure keys for adapters without a gateway or that do not exist. Several tests
 * run checks in sequence on one checker to show which results depend on an earlier check. One test
 * throttles ping traffic on lo with tc to make the connection quality check fail. A log test reads
 * the shared log file.
 */
using TALDANIX.Check.Common.Enums;
using TALDANIX.Check.Server.LocalNetworkChecks;
using TALDANIX.Check.Server.Loggers;
using TALDANIX.Check.Server.TimeChecks;
using Xunit;

namespace TALDANIX.Check.Server.Tests
{
    /// <summary>
    /// One test per check, run inside stubs/testnet.sh: tchk0 is the adapter with a gateway and DNS
    /// servers, lo has no gateway and "none" names no adapter. All tests share FileLogger, so they
    /// stay in this one class and run one after another.
    /// </summary>
    public class CheckTests
    {
        private const string ADAPTER = "tchk0";
        private const string NO_ADAPTER = "none";

        public CheckTests()
        {
            // xUnit builds a new instance for each test, so the log file is created again before
            // every test.
            FileLogger.CreateLogFile();
        }

        /// <summary>
        /// The message defaults to null, which is what passed results are expected to carry.
        /// </summary>
        private static void AssertResult(CheckResult result, eCheckStatus status, string? message = null)
        {
            Assert.Equal(status, result.Status);
            Assert.Equal(message, result.Message);
        }

        /// <summary>
        /// A missing gateway is Critical here, while the ping check below reports the same adapter
        /// only as an Error.
        /// </summary>
        [Theory]
        [InlineData(ADAPTER, eCheckStatus.Passed, null)]
        [InlineData("lo", eCheckStatus.Critical, "DefaultGatewaySetFail")]
        public async Task GatewayIsSet(string adapter, eCheckStatus status, string? message)
        {
            AssertResult(await new NetworkConnectivityChecker(adapter).CheckDefaultGatewayIsSetAsync(CancellationToken.None), status, message);
        }

        /// <summary>
        /// An adapter id that matches nothing is reported as Critical with the set-check key; no
        /// exception is expected.
        /// </summary>
        [Theory]
        [InlineData(ADAPTER, eCheckStatus.Passed, null)]
        [InlineData(NO_ADAPTER, eCheckStatus.Critical, "DnsServersSetFail")]
        public async Task DnsServersAreSet(string adapter, eCheckStatus status, string? message)
        {
            AssertResult(await new NetworkConnectivityChecker(adapter).CheckDnsServersAreSetAsync(CancellationToken.None), status, message);
        }

        [Theory]
        [InlineData(ADAPTER, eCheckStatus.Passed, null)]
        [InlineData("lo", eCheckStatus.Error, "DefaultGatewayPingWarning")]
        public async Task GatewayAnswersPing(string adapter, eCheckStatus status, string? message)
        {
            AssertResult(await new NetworkConnectivityChecker(adapter).CheckDefaultGatewayPingableAsync(CancellationToken.None), status, message);
        }

        [Fact]
        public async Task DnsServersAnswerPing()
        {
            NetworkConnectivityChecker checker = new(ADAPTER);
            AssertResult(await checker.CheckDnsServersPingableAsync(CancellationToken.None), eCheckStatus.Passed);
            // Besides returning its result, the checker records the DNS ping status in the first
            // item of this tuple.
            Assert.Equal(eCheckStatus.Passed, checker.DnsAndTaldanixServersPingTestStatuses.Item1);
        }

        /// <summary>
        /// The same missing adapter gives Error for public names but Critical for vendor names
        /// below, with one shared message key.
        /// </summary>
        [Theory]
        [InlineData(ADAPTER, eCheckStatus.Passed, null)]
        [InlineData(NO_ADAPTER, eCheckStatus.Error, "DnsResponseFail")]
        public async Task PublicNamesResolve(string adapter, eCheckStatus status, string? message)
        {
            AssertResult(await new NetworkConnectivityChecker(adapter).CallCheckIfPublicDnsResponsesAsync(CancellationToken.None), status, message);
        }

        [Theory]
        [InlineData(ADAPTER, eCheckStatus.Passed, null)]
        [InlineData(NO_ADAPTER, eCheckStatus.Critical, "DnsResponseFail")]
        public async Task VendorNamesResolve(string adapter, eCheckStatus status, string? message)
        {
            AssertResult(await new NetworkConnectivityChecker(adapter).CallCheckIfTaldanixDnsResponsesAsync(CancellationToken.None), status, message);
        }

        [Fact]
        public async Task VendorServersAnswerPing()
        {
            NetworkConnectivityChecker checker = new(ADAPTER);
            // The vendor lookup must run first on the same checker; the second checker shows that
            // a public lookup alone leaves the vendor ping check with an Error.
            await checker.CallCheckIfTaldanixDnsResponsesAsync(CancellationToken.None);
            AssertResult(await checker.CheckTaldanixServersPingableAsync(CancellationToken.None), eCheckStatus.Passed);

            // Public names resolve to answering hosts, but no vendor address is known.
            NetworkConnectivityChecker publicOnly = new(ADAPTER);
            await publicOnly.CallCheckIfPublicDnsResponsesAsync(CancellationToken.None);
            AssertResult(await publicOnly.CheckTaldanixServersPingableAsync(CancellationToken.None),
                         eCheckStatus.Error, "TaldanixServersPingWarning");
        }

        [Fact]
        public async Task ConnectionQuality()
        {
            NetworkConnectivityChecker checker = new(ADAPTER);
            double lastRate = 0;
            checker.ConnectionQualityRateUpdated += rate => lastRate = rate;
            // These three steps on one checker supply what the quality check needs, and the rate
            // event must have reached 1 by the end.
            await checker.CheckDnsServersPingableAsync(CancellationToken.None);
            await checker.CallCheckIfTaldanixDnsResponsesAsync(CancellationToken.None);
            await checker.CheckTaldanixServersPingableAsync(CancellationToken.None);

            AssertResult(await checker.CheckConnectionQualityForPacketLossAsync(CancellationToken.None), eCheckStatus.Passed);
            Assert.Equal(1, lastRate);

            // A fresh checker that ran none of the earlier steps fails the quality check.
            AssertResult(await new NetworkConnectivityChecker(ADAPTER).CheckConnectionQualityForPacketLossAsync(CancellationToken.None),
                         eCheckStatus.Error, "ConnectionQualityForPacketLossFail");

            // Pings to 10.77.0.11 (local, so through lo) at 2 kbit/s: all answered, the first ones
            // fast and the rest in about 100 ms.
            Tc("qdisc add dev lo root handle 1: htb");
            Tc("class add dev lo parent 1: classid 1:1 htb rate 2kbit burst 200");
            // The u32 filter sends only ICMP (protocol 1) packets to that address into the 2
            // kbit/s class.
            Tc("filter add dev lo parent 1: protocol ip u32 match ip dst 10.77.0.11 match ip protocol 1 0xff flowid 1:1");
            try
            {
                // The same checker passed above, so this failure comes from the slower replies and
                // not from missing state.
                AssertResult(await checker.CheckConnectionQualityForPacketLossAsync(CancellationToken.None),
                             eCheckStatus.Error, "ConnectionQualityForPacketLossFail");
            }
            finally
            {
                // Deleting the root qdisc in finally restores lo even if the assertion throws, so
                // later tests are not throttled.
                Tc("qdisc del dev lo root");
            }
        }

        /// <summary>
        /// Runs tc and fails the test on a nonzero exit code, so these steps need the tc tool and
        /// permission to change lo's queueing.
        /// </summary>
        private static void Tc(string arguments)
        {
            using System.Diagnostics.Process tc = System.Diagnostics.Process.Start("tc", arguments);
            tc.WaitForExit();
            Assert.Equal(0, tc.ExitCode);
        }

        [Fact]
        public async Task StealthMode()
        {
            AssertResult(await new NetworkConnectivityChecker(ADAPTER).CheckStealthModeAsync(CancellationToken.None), eCheckStatus.Passed);
        }

        [Fact]
        public async Task ClockInSync()
        {
            AssertResult(await new TimeSyncChecker().IsLocalTimeSynchronizedAsync(CancellationToken.None), eCheckStatus.Passed);
        }

        [Fact]
        public async Task CanceledTokenGivesCanceled()
        {
            // A token created already canceled makes the check return Canceled with no message.
            AssertResult(await new NetworkConnectivityChecker(ADAPTER).CheckDefaultGatewayIsSetAsync(new CancellationToken(true)), eCheckStatus.Canceled);
        }

        [Fact]
        public async Task LogFileHoldsCheckTextsAndFailedStart()
        {
            // A failing check writes both its start text and its critical outcome to the log, each
            // status in upper case.
            await new NetworkConnectivityChecker("lo").CheckDefaultGatewayIsSetAsync(CancellationToken.None);
            string log = await File.ReadAllTextAsync(FileLogger.LogFilePath);
            Assert.Contains("Default gateway set check STARTED.", log);
            Assert.Contains("Default gateway is not set: CRITICAL.", log);

            // Passing false writes the no-adapter failure text, the same call Main makes when it
            // finds no adapter.
            await FileLogger.WriteAllTextToFile(false);
            Assert.Contains("Failed to start tests because no network adapter is available", await File.ReadAllTextAsync(FileLogger.LogFilePath));
        }
    }
}
