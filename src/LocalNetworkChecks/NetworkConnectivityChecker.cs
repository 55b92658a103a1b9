/*
 * Runs a series of network checks on one interface: gateway and DNS configuration, ping
 * reachability, DNS resolution of public and vendor hostnames, a timed packet-loss and latency
 * test, and a TLS handshake on port 8443. Each public check announces its start through
 * CheckResponseHelper and computes a CheckResult. If the token was canceled meanwhile, it reports
 * a cancellation instead. The instance holds state that the checks share. The vendor DNS check
 * stores resolved addresses that the vendor-server ping check later pings. The two ping checks
 * record statuses in a tuple that the packet-loss check reads to pick its targets.
 */
using DnsClient;
using TALDANIX.Check.Common.Enums;
using TALDANIX.Check.Server.Helpers;
using TALDANIX.Check.Server.Loggers;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;

namespace TALDANIX.Check.Server.LocalNetworkChecks
{
    public class NetworkConnectivityChecker
    {
        /// <summary>
        /// These two targets are used by the packet-loss test and the TLS check. Each can be
        /// replaced through an environment variable of the same name, which is read once when the
        /// class is first used.
        /// </summary>
        private static readonly string CLOUDFLARE_HOSTNAME = Environment.GetEnvironmentVariable("CLOUDFLARE_HOSTNAME") ?? "1.1.1.1";
        private static readonly string GOOGLE_DNS_HOSTNAME = Environment.GetEnvironmentVariable("GOOGLE_DNS_HOSTNAME") ?? "8.8.8.8";
        private const string EXAMPLE_HOSTNAME = "example.com";
        private const string GOOGLE_HOSTNAME = "google.com";
        private const string WEBAPP_EVBEFEN_HOSTNAME = "webapp.brand.example";
        /// <summary>
        /// This limit counts lost pings, not a percentage, and the count is summed over all
        /// targets. With three targets, 300 pings are sent, and 11 losses fail the test.
        /// </summary>
        private const int MAX_ACCEPTABLE_PACKAGE_LOSS = 10;
        private const int MAX_ACCEPTABLE_LATENCY_IN_MS = 50;
        /// <summary>
        /// The test sends 100 pings per target with this pause after each one, so each target adds
        /// at least 20 seconds to the packet-loss test.
        /// </summary>
        private const int PING_INTERVAL_IN_MS = 200;
        private const int PACKAGE_COUNT = 100;

        private readonly NetworkConfigHelper networkConfigHelper;
        /// <summary>
        /// Raised after each ping of the packet-loss test with the fraction of pings done so far,
        /// which rises to 1 at the last ping.
        /// </summary>
        public event Action<double>? ConnectionQualityRateUpdated;
        /// <summary>
        /// Item1 is written by the DNS-server ping check and Item2 by the vendor-server ping check.
        /// The packet-loss check reads both, so those two checks run before it for their results to
        /// count.
        /// </summary>
        public (eCheckStatus, eCheckStatus) DnsAndTaldanixServersPingTestStatuses;
        /// <summary>
        /// Filled by successful vendor DNS lookups and later pinged by the vendor-server ping check;
        /// it is never cleared, so addresses build up across calls.
        /// </summary>
        private List<string> DnsServersResponseAdresses { get; set; } = new();

        public NetworkConnectivityChecker(string NetworkInterfaceId)
        {
            // All gateway and DNS-server lookups in this class go through this helper, which is
            // bound to the given interface.
            networkConfigHelper = new NetworkConfigHelper(NetworkInterfaceId);
        }

        public async Task<CheckResult> CheckDefaultGatewayIsSetAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckGatewayIsSet");
            CheckResult result = networkConfigHelper.GetDefaultGateway() is not null ?
                                 await CheckResponseHelper.PassedResponseAsync("CheckGatewayIsSet") :
                                 await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "DefaultGatewaySetFail");

            // The token is not passed to the work above, so the check always finishes.
            // Cancellation only replaces the reported result, and most checks here end the same
            // way.
            return token.IsCancellationRequested ?
               await CheckResponseHelper.CanceledResponseAsync("CheckGatewayIsSet") : result;
        }

        public async Task<CheckResult> CheckDnsServersAreSetAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckDnsServersAreSet");
            CheckResult result = networkConfigHelper.GetDnsServers().Any() ?
                                 await CheckResponseHelper.PassedResponseAsync("CheckDnsServersAreSet") :
                                 await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "DnsServersSetFail");

            return token.IsCancellationRequested ?
                await CheckResponseHelper.CanceledResponseAsync("CheckDnsServersAreSet") : result;
        }

        public async Task<CheckResult> CheckDefaultGatewayPingableAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckGatewayPing");
            IPAddress? gateway = networkConfigHelper.GetDefaultGateway();
            // The && skips the ping when no gateway is set, so a missing gateway reports the ping
            // warning instead of throwing.
            bool canPingAddress = gateway is not null && await PingAddressesAsync(new List<string> { gateway.ToString() }, "CheckGatewayPing");

            CheckResult result = canPingAddress ?
                                 await CheckResponseHelper.PassedResponseAsync("CheckGatewayPing") :
                                 await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "DefaultGatewayPingWarning");

            return token.IsCancellationRequested ?
                await CheckResponseHelper.CanceledResponseAsync("CheckGatewayPing") : result;
        }

        public async Task<CheckResult> CheckDnsServersPingableAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckDnsPing");

            List<IPAddress> dnsServers = networkConfigHelper.GetDnsServers();
            // The Any test is needed because PingAddressesAsync returns true for an empty list.
            // Every configured DNS server must answer for this check to pass.
            bool canPingAddresses = dnsServers.Any() && await PingAddressesAsync(dnsServers.Select(x => x.ToString()).ToList(),
                                                                                 "CheckDnsPing");
            CheckResult result = canPingAddresses ?
                                 await CheckResponseHelper.PassedResponseAsync("CheckDnsPing") :
                                 await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "DnsServersPingWarning");

            // The status is stored before the cancellation test, so a canceled run still records
            // the computed status.
            DnsAndTaldanixServersPingTestStatuses.Item1 = result.Status;

            return token.IsCancellationRequested ?
                await CheckResponseHelper.CanceledResponseAsync("CheckDnsPing") : result;
        }

        public async Task<CheckResult> CallCheckIfPublicDnsResponsesAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckPublicDnsResponse");

            // Passes if any configured DNS server resolves either hostname. Public lookups do not
            // keep their resolved addresses for later checks.
            return await CheckIfDnsResponsesAsync(hostnames: new List<string> { EXAMPLE_HOSTNAME, GOOGLE_HOSTNAME },
                                              hostnamePrivacy: eLookupHostnamePrivacy.Public, token);
        }

        public async Task<CheckResult> CallCheckIfTaldanixDnsResponsesAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckTaldanixDnsResponses");

            // A failure here is reported as Critical rather than Error. On success, the resolved
            // addresses are stored for the vendor-server ping check.
            return await CheckIfDnsResponsesAsync(hostnames: new List<string> { WEBAPP_EVBEFEN_HOSTNAME, "secure-api.vendor.example", "portal.vendor.example" },
                                                  hostnamePrivacy: eLookupHostnamePrivacy.Taldanix, token);
        }

        public async Task<CheckResult> CheckTaldanixServersPingableAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckTaldanixDnsPing");

            // Addresses come only from an earlier successful vendor DNS check, and with none the
            // loop is skipped and the check fails. Passing needs only one address that answers,
            // and addresses are tried in order.
            foreach (string server in DnsServersResponseAdresses.Distinct())
            {
                if (token.IsCancellationRequested)
                {
                    DnsAndTaldanixServersPingTestStatuses.Item2 = eCheckStatus.Canceled;
                    return await CheckResponseHelper.CanceledResponseAsync("CheckTaldanixDnsPing");
                }
                else if (await PingAddressesAsync(new List<string> { server }, "CheckTaldanixDnsPing"))
                {
                    DnsAndTaldanixServersPingTestStatuses.Item2 = eCheckStatus.Passed;
                    return await CheckResponseHelper.PassedResponseAsync("CheckTaldanixDnsPing");
                }
            }

            CheckResult result = token.IsCancellationRequested ?
                                 await CheckResponseHelper.CanceledResponseAsync("CheckTaldanixDnsPing") :
                                 await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "TaldanixServersPingWarning");

            // Item2 is set before every return, including a cancellation inside the loop.
            DnsAndTaldanixServersPingTestStatuses.Item2 = result.Status;
            return result;
        }

        public async Task<CheckResult> CheckConnectionQualityForPacketLossAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckConnection");

            List<string> testAdresses = new List<string>();
            List<string> pingableTargets = new List<string>();

            // The two public resolver targets are added only when the DNS-server ping passed, and
            // the vendor API host only when a vendor server answered a ping. With neither, the
            // test fails without sending any pings.
            if (DnsAndTaldanixServersPingTestStatuses.Item1 == eCheckStatus.Passed)
            {
                testAdresses.AddRange(new List<string> { CLOUDFLARE_HOSTNAME, GOOGLE_DNS_HOSTNAME });
            }

            if (DnsAndTaldanixServersPingTestStatuses.Item2 == eCheckStatus.Passed)
            {
                testAdresses.AddRange(new List<string> { "secure-api.vendor.example" });
            }

            if (!testAdresses.Any())
            {
                return await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "ConnectionQualityForPacketLossFail");
            }

            // Each candidate gets one probing ping first. Targets that do not answer are dropped
            // rather than counted as loss.
            foreach (string target in testAdresses)
            {
                if (await PingAddressesAsync(new List<string> { target }, "CheckConnection"))
                {
                    pingableTargets.Add(target);
                }
            }

            // If no candidate answered, the list is empty and the timed test sends nothing. It
            // then finds no low-latency reply, so it fails.
            return await PerformPacketLossAndMaxLatencyTestAsync(pingableTargets, token);
        }

        public async Task<CheckResult> CheckStealthModeAsync(CancellationToken token)
        {
            await CheckResponseHelper.StartedResponseAsync("CheckStealthMode");
            // This passes only if the first packet-loss target completes a TLS handshake on port
            // 8443.
            CheckResult result = await StealthModeTestAsync(CLOUDFLARE_HOSTNAME, 8443) ?
                                 await CheckResponseHelper.PassedResponseAsync("CheckStealthMode") :
                                 await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "StealthModeWarning");

            return token.IsCancellationRequested ?
                await CheckResponseHelper.CanceledResponseAsync("CheckStealthMode") : result;
        }

        private async Task<CheckResult> PerformPacketLossAndMaxLatencyTestAsync(List<string> targets, CancellationToken token)
        {
            // The result starts as Canceled so that an early return inside the loop reports
            // cancellation without calling CanceledResponseAsync.
            CheckResult result = new(eCheckStatus.Canceled);

            try
            {
                using Ping ping = new();
                int totalPacketLoss = 0;
                bool lowLatencyDetected = false;
                bool highLatencyDetected = false;
                foreach (var target in targets)
                {
                    for (int i = 0; i < PACKAGE_COUNT; ++i)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return result;
                        }

                        // One Ping instance is reused, and each ping is awaited, so requests never
                        // overlap.
                        PingReply reply = await ping.SendPingAsync(target);
                        // Every answered reply must come back within 50 ms; failed replies carry no
                        // round-trip time and count only as loss.
                        if (reply.Status != IPStatus.Success)
                        {
                            totalPacketLoss++;
                        }
                        else if (reply.RoundtripTime <= MAX_ACCEPTABLE_LATENCY_IN_MS)
                        {
                            lowLatencyDetected = true;
                        }
                        else
                        {
                            highLatencyDetected = true;
                        }

                        await Task.Delay(PING_INTERVAL_IN_MS);
                        // Progress counts pings across targets in order. With two targets, the
                        // 50th ping of the second target gives (100*1 + 49 + 1) / 200 = 0.75.
                        ConnectionQualityRateUpdated?.Invoke((double)(PACKAGE_COUNT * targets.IndexOf(target) + i + 1) / (PACKAGE_COUNT * targets.Count));
                    }
                }

                // All conditions are always evaluated because the non-short-circuit & is used.
                result = totalPacketLoss <= MAX_ACCEPTABLE_PACKAGE_LOSS & lowLatencyDetected & !highLatencyDetected ?
                         await CheckResponseHelper.PassedResponseAsync("CheckConnection") :
                         await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "ConnectionQualityForPacketLossFail");
            }
            catch (Exception ex)
            {
                // Any exception from Ping, such as an unresolvable hostname, ends the whole test
                // as Critical instead of counting as loss.
                await FileLogger.LogExceptionAsync(ex, "CheckConnection");
                result = await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "ConnectionQualityForPacketLossFail");
            }

            return token.IsCancellationRequested ? await CheckResponseHelper.CanceledResponseAsync("CheckConnection") : result;
        }

        private async Task<bool> StealthModeTestAsync(string hostname, int port)
        {
            try
            {
                // The TcpClient constructor connects synchronously before any await. The hostname
                // also serves as the TLS target name that the server certificate is checked
                // against.
                using (TcpClient client = new TcpClient(hostname, port))
                using (SslStream sslStream = new SslStream(client.GetStream()))
                {
                    await sslStream.AuthenticateAsClientAsync(hostname);
                    // Any connection or handshake failure throws into the catch below, so false
                    // means the port could not be reached or the handshake failed.
                    return sslStream.IsAuthenticated;
                }
            }
            catch (Exception ex)
            {
                await FileLogger.LogExceptionAsync(ex, "CheckStealthMode");
                return false;
            }
        }

        private async Task<bool> PingAddressesAsync(List<string> addresses, string checkName)
        {
            try
            {
                using Ping pingTester = new Ping();
                // The loop stops at the first address that does not answer and logs it. True means
                // every address answered, which an empty list also gives.
                foreach (string ipAddress in addresses)
                {
                    PingReply reply = await pingTester.SendPingAsync(ipAddress);
                    if (reply == null || reply.Status != IPStatus.Success)
                    {
                        await FileLogger.LogMessageAsync($"Cannot ping: {ipAddress}", checkName);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions, such as an unresolvable name, are logged under the caller's check
                // name and treated as unreachable.
                await FileLogger.LogExceptionAsync(ex, checkName);
                return false;
            }
        }

        private async Task<CheckResult> CheckIfDnsResponsesAsync(List<string> hostnames, eLookupHostnamePrivacy hostnamePrivacy, CancellationToken token)
        {
            // This list holds addresses for this call only. The Except below keeps it free of
            // duplicates across servers and hostnames.
            List<string> dnsServersResponseAdresses = new List<string>();
            List<IPAddress> dnsServers = networkConfigHelper.GetDnsServers();

            try
            {
                // Every configured server is asked about every hostname. With no servers
                // configured, nothing is queried and the check fails.
                foreach (var dnsServer in dnsServers)
                {
                    foreach (var hostname in hostnames)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return await CheckResponseHelper.CanceledResponseAsync(hostnamePrivacy == eLookupHostnamePrivacy.Public ?
                                                       "CheckPublicDnsResponse" :
                                                       "CheckTaldanixDnsResponses");
                        }

                        // A failed lookup is logged and skipped, so the remaining servers and
                        // hostnames are still tried.
                        try
                        {
                            var resolvedAddresses = (await ResolveDnsWithServer(hostname, dnsServer)).Select(x => x.ToString()).ToList();
                            if (!resolvedAddresses.Any())
                            {
                                continue;
                            }

                            var newAdresses = resolvedAddresses.Except(dnsServersResponseAdresses).ToList();
                            dnsServersResponseAdresses.AddRange(newAdresses);
                        }
                        catch (Exception ex)
                        {
                            await FileLogger.LogMessageAsync($"Cannot resolve host: {hostname}", hostnamePrivacy == eLookupHostnamePrivacy.Public ?
                                                          "CheckPublicDnsResponse" :
                                                          "CheckTaldanixDnsResponses");

                            await LogForDnsLookupResponseAsync(hostnamePrivacy, ex);
                        }
                    }
                }

                // One resolved address from any server is enough to pass. Only vendor lookups copy
                // their addresses into the shared list.
                if (dnsServersResponseAdresses.Any())
                {
                    if (hostnamePrivacy == eLookupHostnamePrivacy.Taldanix)
                    {
                        DnsServersResponseAdresses.AddRange(dnsServersResponseAdresses);
                    }

                    return await CheckResponseHelper.PassedResponseAsync(hostnamePrivacy == eLookupHostnamePrivacy.Public ?
                                                           "CheckPublicDnsResponse" :
                                                           "CheckTaldanixDnsResponses");
                }
            }
            catch (Exception ex)
            {
                await LogForDnsLookupResponseAsync(hostnamePrivacy, ex);
            }

            // Reached when nothing resolved or the loops threw. Vendor failures are Critical and
            // public ones are Error, unless the token was canceled.
            return token.IsCancellationRequested ? await CheckResponseHelper.CanceledResponseAsync(hostnamePrivacy == eLookupHostnamePrivacy.Public ?
                                                   "CheckPublicDnsResponse" :
                                                   "CheckTaldanixDnsResponses") :
                                                  hostnamePrivacy == eLookupHostnamePrivacy.Taldanix ? await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Critical, "DnsResponseFail") :
                                                                                                   await CheckResponseHelper.ErrorResponseAsync(eCheckStatus.Error, "DnsResponseFail");

        }

        private async Task<List<IPAddress>> ResolveDnsWithServer(string domain, IPAddress dnsServer)
        {
            // A new resolver is built for each query and bound to the one server given. Only A
            // records are kept, so other answers such as aliases are dropped.
            return (await new LookupClient(new LookupClientOptions(dnsServer)).QueryAsync(domain, QueryType.A, QueryClass.IN))
                   .Answers.ARecords().Select(record => record.Address).ToList();
        }

        private async Task LogForDnsLookupResponseAsync(eLookupHostnamePrivacy hostnamePrivacy, Exception ex)
        {
            // The log entry's check name is chosen from the lookup kind, so entries match the
            // check that was announced.
            if (hostnamePrivacy == eLookupHostnamePrivacy.Taldanix)
            {
                await FileLogger.LogExceptionAsync(ex, "CheckTaldanixDnsResponses");
                return;
            }

            await FileLogger.LogExceptionAsync(ex, "CheckPublicDnsResponse");
        }
    }

}
