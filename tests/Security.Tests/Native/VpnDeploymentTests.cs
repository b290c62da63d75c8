/*
 * Checks two things about VPN sites. First, a serialized SiteConfig reads back as a VpnDeployment:
 * names are mapped, gateway addresses are split into host and port, and equality and hashing work
 * by value. Second, running a VpnSite again stops the connection thread of the earlier run.
 * FailedAttempts stands in for the device and records the managed thread id of each failed
 * attempt, which is how the second test tells the connection threads apart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Security.Tests.EndToEnd;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Spa;
using Shared.Openssl;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;
using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;

namespace Security.Tests.Native
{
    public class VpnDeploymentTests
    {
        [Fact]
        public void SiteConfigReadsBackAsVpnDeployment()
        {
            var spa = new SpaConfigWithMode { Mode = "UDP-TCP", Name = "site-1", Key = "a2V5" };
            // The gateways are given as "host:port" strings, one of them a bracketed IPv6 address;
            // the true is what EntitlementBasedRouting reads back as.
            var site = new Site("Site 1", "s1", "10.10.0.1", null,
                new List<Gateway> { new Gateway("gw-1", "127.0.0.1:8443", "tcp", 100), new Gateway("gw-2", "[::1]:9443", "tcp", 50) },
                true, new List<string> { "10.1.0.0/16" }, new List<string> { "10.1.2.0/24" }, spa);
            var siteConfig = new SiteConfig(new List<Site> { site })
            {
                DnsServers = new List<string> { "10.1.0.53" },
                DnsSearchDomains = new List<string> { "corp.example" },
                RingfenceRules = new List<RingfenceContract>
                {
                    new RingfenceContract { Name = "web", Action = "allow", Protocol = "tcp", Direction = "out",
                        Hosts = new List<string> { "10.1.0.10" }, Ports = new List<string> { "443" } }
                }
            };
            var json = Serializer.ToJson(siteConfig);

            // The same JSON is read as a different type, so VpnDeployment has to map SiteConfig's
            // property names itself.
            var deployment = Serializer.ToObject<VpnDeployment>(json);

            var vpnSite = Assert.Single(deployment.Sites);
            Assert.Equal("Site 1", vpnSite.Name);
            Assert.Equal("10.10.0.1", vpnSite.Ip4);
            Assert.Equal(new[] { "10.1.0.0/16" }, vpnSite.Routes);
            Assert.Equal(new[] { "10.1.2.0/24" }, vpnSite.ExcludedRoutes);
            Assert.True(vpnSite.EntitlementBasedRouting);
            Assert.Equal(spa, vpnSite.SpaConfigWithMode);
            Assert.Equal(("gw-1", "127.0.0.1", 8443, "tcp", 100),
                (vpnSite.Gateways[0].Id, vpnSite.Gateways[0].Hostname, vpnSite.Gateways[0].Port, vpnSite.Gateways[0].Protocol, vpnSite.Gateways[0].Weight));
            // "[::1]:9443" loses its brackets: Hostname "::1", Port 9443.
            Assert.Equal(("::1", 9443), (vpnSite.Gateways[1].Hostname, vpnSite.Gateways[1].Port));
            Assert.Equal(new[] { "10.1.0.53" }, deployment.DnsServers);
            Assert.Equal(new[] { "corp.example" }, deployment.SearchDomains);

            // read twice, the site configuration and its sites are equal and hash alike; other excluded routes make another site
            var readAgain = Serializer.ToObject<SiteConfig>(json);
            // readAgain is a separate instance, so this holds only because == compares by value.
            Assert.True(readAgain == siteConfig);
            Assert.Equal(siteConfig.GetHashCode(), readAgain.GetHashCode());
            var siteReadAgain = Serializer.ToObject<VpnDeployment>(json).Sites[0];
            Assert.Equal(vpnSite, siteReadAgain);
            Assert.Equal(vpnSite.GetHashCode(), siteReadAgain.GetHashCode());
            // Changing only one excluded route gives an unequal site, so ExcludedRoutes is part of
            // the equality.
            Assert.NotEqual(vpnSite, Serializer.ToObject<VpnDeployment>(json.Replace("10.1.2.0/24", "10.1.3.0/24")).Sites[0]);
        }

        [Fact]
        public void ASiteRunAgainEndsTheConnectionThreadItRanBefore()
        {
            // nothing listens on the gateway's port: each attempt fails at once and is tried again 10 s later
            var gateway = new VpnGateway { Id = "gw-1", Protocol = "tls", Weight = 1, Address = $"127.0.0.1:{TestClient.FreePort()}" };
            var site = new VpnSite("Site 1", "10.10.0.1", null, new List<string>(), new List<VpnGateway> { gateway }, new List<string>(), null, false);
            var device = new FailedAttempts();
            // With nothing listening, the first attempt fails and is reported to the device.
            site.RunConnection(null, null, device);
            TestClient.WaitFor(() => device.Threads.Count == 1);
            // The second run is started while the first run's thread is still waiting to retry.
            site.RunConnection(null, null, device);
            TestClient.WaitFor(() => device.Threads.Count == 2);
            // Waiting 11 s covers the 10 s retry delay, so a surviving first thread would fail
            // once more and record its own id.
            Thread.Sleep(11000);
            site.Logout();

            // The entries after the first come from the second run and its retry, so they must
            // share a single thread id.
            Assert.Single(device.Threads.Skip(1).Distinct());
        }

        /// <summary>Records the thread of each failed connection attempt.</summary>
        private sealed class FailedAttempts : IVpnDevice
        {
            /// <summary>
            /// The queue is concurrent because connection threads add to it while the test thread
            /// counts it.
            /// </summary>
            public ConcurrentQueue<int> Threads { get; } = new ConcurrentQueue<int>();

            public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion = 0)
            {
                // Only reports that carry an SSL error count as failed attempts.
                if (error != SslErrorCode.NO_ERROR)
                {
                    Threads.Enqueue(Environment.CurrentManagedThreadId);
                }
            }

            /// <summary>
            /// The other members do nothing, and WritePacket simply reports success.
            /// </summary>
            public bool WritePacket(byte[] packet, int len) => true;

            public void SendTo(string site, string message)
            {
            }

            public void Restart()
            {
            }
        }
    }
}
