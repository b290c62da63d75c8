/*
 * Builds tokens locally and feeds them to TokenParser. Each token is a header, a payload and a
 * constant third part joined by dots, all in standard Base64, with the payload zlib-compressed
 * when the header says so. The claims test checks id, username and expiry. The entitlement test
 * wraps a token in a serialized authorization response and checks the site, gateway, routing,
 * entitlement and shortcut fields that come out. A last test calls the distinguished-name splitter
 * directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Utility;
using Shared.Utility.Json;
using Xunit;

namespace Security.Tests.Tokens
{
    /// <summary>
    /// Tokens built as hosts.md 1.4 gives them: three dot-separated parts in standard Base64, payloads zlib-compressed.
    /// </summary>
    public class TokenParserTests
    {
        /// <summary>
        /// Uses standard Base64 with padding and the '+' and '/' characters, not the URL-safe
        /// variant.
        /// </summary>
        private static string Base64(byte[] data) => Convert.ToBase64String(data);

        /// <summary>
        /// Serializes the payload to JSON and compresses its UTF-8 bytes with zlib framing (header
        /// and checksum), not raw deflate.
        /// </summary>
        private static byte[] Zlib(object payload)
        {
            using var output = new MemoryStream();
            // The inner block must close the ZLibStream before ToArray, because the final
            // compressed data is flushed on dispose. MemoryStream.ToArray still works after the
            // stream is closed.
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            {
                zlib.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            }
            return output.ToArray();
        }

        /// <summary>
        /// The third part is constant, so nothing here depends on signature contents.
        /// </summary>
        private static string Jwt(object header, byte[] payload) =>
            $"{Base64(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header)))}.{Base64(payload)}.c2lnbmF0dXJl";

        [Fact]
        public void ClaimsTokenGivesIdUsernameAndExpiry()
        {
            var claims = new { tokenId = "claims-1", distinguishedName = "CN=device-1,CN=alice,OU=local", expires = "2030-01-02T03:04:05Z" };

            // The zip "DEF" header marks a compressed payload. The second parse omits zip and
            // sends plain JSON, so both payload paths are covered.
            var token = TokenParser.ParseClaimsToken(Jwt(new { alg = "RS256", typ = "JWT", zip = "DEF" }, Zlib(claims)));
            var plain = TokenParser.ParseClaimsToken(Jwt(new { alg = "RS256", typ = "JWT" },
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claims))));

            // The username comes from the distinguished name: it is the second CN value, not the
            // device CN that comes first.
            Assert.Equal(("claims-1", "alice", "CN=device-1,CN=alice,OU=local"), (token.Info.TokenId, token.Info.Username, token.Info.DistinguishedName));
            // Comparing after ToUniversalTime makes the check hold whatever Kind or local time
            // zone the parser returns.
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), token.Info.ExpirationTime.ToUniversalTime());
            Assert.Equal(("claims-1", "alice"), (plain.Info.TokenId, plain.Info.Username));
            // The same CNs come after OU and are separated by ", ", and the username still
            // resolves to the second CN.
            var spaced = TokenParser.ParseClaimsToken(Jwt(new { alg = "RS256", typ = "JWT", zip = "DEF" },
                Zlib(new { tokenId = "claims-2", distinguishedName = "OU=local, CN=device-1, CN=alice", expires = "2030-01-02T03:04:05Z" })));
            Assert.Equal("alice", spaced.Info.Username);
            // Two dot-separated parts instead of three is rejected with FormatException.
            Assert.Throws<FormatException>(() => TokenParser.ParseClaimsToken("only.two"));
        }

        [Fact]
        public void EntitlementTokenGivesSiteIpGatewaysRoutesEntitlementsAndShortcuts()
        {
            // The first entitlement has a single appShortcut and the second an appShortcuts array.
            // The later asserts show both forms end up in AppShortcuts.
            var entitlements = new
            {
                tokenId = "ent-1", issued = "2029-12-31T00:00:00Z", expires = "2030-01-01T00:00:00Z", claimsTokenId = "claims-1",
                allocatedIp = new { v4 = "10.0.0.2", v6 = "fd00::2" },
                gatewayIds = new[] { "gw-1" },
                entitlements = new object[]
                {
                    new
                    {
                        name = "web", displayName = "Web", conditions = new[] { "Always" },
                        actions = new[] { new { action = "allow", subtype = "tcp_up", hosts = new[] { "10.1.0.10" }, ports = new[] { "80", "443" }, types = new string[0] } },
                        appShortcut = new { name = "Intranet", description = "Portal", url = "https://intranet.corp", colorCode = 3 }
                    },
                    new
                    {
                        name = "ping", displayName = "Ping", conditions = new string[0],
                        actions = new[] { new { action = "allow", subtype = "icmp_up", hosts = new[] { "10.1.0.0/16" }, ports = new string[0], types = new[] { "0-255" } } },
                        appShortcuts = new[] { new { name = "Wiki", description = "Docs", url = "https://wiki.corp", colorCode = 5 }, new { name = "Git", description = "Code", url = "https://git.corp", colorCode = 7 } }
                    }
                }
            };
            // This is serialized and read back as AuthorizationResponseContract, so its property
            // names must match the contract's JSON names.
            var authorization = new
            {
                sites = new[]
                {
                    new
                    {
                        tokenVersion = 1, apiVersion = 18, id = "site-id-1", name = "office", shortName = "OF", description = "Head office",
                        spaKey = "spa-key", vpnProtocol = "TLS",
                        gateways = new[] { new { name = "gw-1", host = "127.0.0.1:8443", weight = 100 } },
                        routing = new { routes = new[] { "10.1.0.0/16" }, entitlementBasedRouting = true, excludedRoutes = new[] { "10.1.9.0/24" } },
                        entitlementToken = Jwt(new { alg = "RS256" }, Zlib(entitlements))
                    }
                },
                messageOfTheDay = "Welcome", clientUpdateUrl = "https://update.corp/client.pkg"
            };

            var data = TokenParser.ParseAuthorizationData(Serializer.ToObject<AuthorizationResponseContract>(JsonConvert.SerializeObject(authorization)));

            // One site in the response yields exactly one token.
            var token = Assert.Single(data.Tokens);
            Assert.Equal(("ent-1", "10.0.0.2", "fd00::2"), (token.TokenInfo.TokenId, token.TokenInfo.AllocatedIpv4, token.TokenInfo.AllocatedIpv6));
            Assert.Equal(new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), token.TokenInfo.ExpirationTime.ToUniversalTime());
            var site = token.SiteInfo;
            Assert.Equal(("office", "OF", "site-id-1", 18, "spa-key", true), (site.Name, site.ShortName, site.Id, site.ApiVersion, site.SpaKey, site.EntitlementBasedRouting));
            Assert.Equal(("10.1.0.0/16", "10.1.9.0/24"), (site.Routes.Single(), site.ExcludedRoutes.Single()));
            var gateway = Assert.Single(site.Gateways);
            // The "TLS" string maps to ConnectionHandshake.Tls, and the gateway host becomes
            // VpndUrl unchanged.
            Assert.Equal(("gw-1", "127.0.0.1:8443", 100, ConnectionHandshake.Tls), (gateway.Name, gateway.VpndUrl, gateway.Weight, gateway.VpnProtocol));

            var web = token.SiteEntitlements.Entitlements[0];
            // SiteEntitlements.Name is the site's name, not anything from the entitlement payload.
            Assert.Equal(("office", "web", "Web", "Always"), (token.SiteEntitlements.Name, web.Name, web.DisplayName, web.Conditions.Single()));
            var action = Assert.Single(web.Actions);
            // Joining the ports also checks that their order is kept.
            Assert.Equal(("allow", "tcp_up", "10.1.0.10", "80,443"), (action.Action, action.Subtype, action.Hosts.Single(), string.Join(",", action.Ports)));
            Assert.Equal(("Intranet", "https://intranet.corp", 3), (web.AppShortcuts.Single().Name, web.AppShortcuts.Single().Url, web.AppShortcuts.Single().ColorCode));
            var ping = token.SiteEntitlements.Entitlements[1];
            Assert.Equal(new[] { "0-255" }, ping.Actions.Single().Types);
            Assert.Equal(new[] { "Wiki", "Git" }, ping.AppShortcuts.Select(shortcut => shortcut.Name));
            // Assert.Same requires data.SiteEntitlements to hold the very object the token refers
            // to.
            Assert.Same(token.SiteEntitlements, Assert.Single(data.SiteEntitlements));
            // TamperProofing comes out true even though the response sends no field for it.
            Assert.Equal(("Welcome", "https://update.corp/client.pkg", true), (data.MessageOfTheDay, data.ClientUpdateUrl, data.TamperProofing));
        }

        [Fact]
        public void DistinguishedNameKeepsEscapedCommasInsideItsValue()
        {
            // An escaped comma stays inside its value, backslash included. OU parts are skipped,
            // and a CN after an OU is still returned.
            Assert.Equal(new[] { "device-1", "Doe\\, John", "admins" },
                DistinguishedNameParsing.GetCns("CN=device-1,CN=Doe\\, John,OU=local,CN=admins"));
            // Empty input gives an empty result rather than an exception.
            Assert.Empty(DistinguishedNameParsing.GetCns(""));
        }
    }
}
