using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens.Contracts;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Turns controller tokens into the client's ClaimsToken and AuthorizationData models. The
    /// tokens are JWTs whose payload may be deflate-compressed.
    /// </summary>
    public static class TokenParser
    {
        /// <summary>
        /// Given a claim token, return it with extra information extracted.
        /// </summary>
        /// <param name="claimsToken">Claims token.</param>
        private static ClaimsTokenInfo ParseConvertedClaimsToken(ClaimsTokenContract claimsToken)
        {
            // The full name is the second CN of the distinguished name. With fewer than two CNs it
            // is empty. DateTime.Parse below uses the current culture and throws on an expiry it
            // cannot read.
            var dnComponents = DistinguishedNameParsing.GetCns(claimsToken.DistinguishedName);
            var fullName = dnComponents.Count >= 2 ? dnComponents[1] : "";

            return new ClaimsTokenInfo(
                claimsToken.TokenId,
                claimsToken.DistinguishedName,
                fullName,
                DateTime.Parse(claimsToken.Expires));
        }

        /// <summary>
        /// Create an untrusted claim token string from an untrusted claims token
        /// </summary>
        /// <param name="untrustedClaimsToken">Untrusted claims token.</param>
        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
        {
            var contract = new UntrustedClaimsTokenContract
            {
                Plain = untrustedClaimsToken.Plain,
            };
            string serialized = Serializer.ToJson(contract);
            // The result is standard Base64 of the UTF-8 JSON, not the base64url form used inside
            // JWTs.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serialized));
        }

        /// <summary>
        /// Parses the JWT header of a claims token. 
        /// </summary>
        /// <param name="jwt">Jwt.</param>
        private static JwtHeaderContract ParseJwtHeader(string jwt)
        {
            // A JWT has exactly three dot-separated parts: header, payload and signature. Any
            // other count throws, with the token in the message.
            var split = jwt.Split('.');
            if (split.Length != 3)
            {
                throw new FormatException("Token format was not in three parts '" + jwt + "'");
            }

            // Decoded as standard Base64. Input it cannot read throws FormatException.
            var jwtHeader = Convert.FromBase64String(split[0]);
            var json = System.Text.Encoding.UTF8.GetString(jwtHeader);

            return Serializer.ToObject<JwtHeaderContract>(json);
        }

        /// <summary>
        /// Parse the payload of a jwt that has been zip'ed
        /// </summary>
        /// <param name="jwt">Jwt.</param>
        private static byte[] ParseJwtToBytes(string jwt)
        {
            // Split JWT into its tree parts.
            var parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("Token format was not in three parts '" + jwt + "'");
            }

            // Only the payload part is decoded, and surrounding whitespace is trimmed first.
            return Convert.FromBase64String(parts[1].Trim());
        }

        /// <summary>
        /// Creates a URL object from the host.
        /// </summary>
        /// <param name="host">The host which will be used to create the URL. Must be VPND and Control Channel</param>
        private static Uri CreateControlChannelUrl(string host)
        {
            // The control channel is always a secure WebSocket at /session/ws on the gateway host.
            return new Uri("wss://" + host + "/session/ws");
        }
        
        private static ConnectionHandshake CreateConnectionHandshake(string value)
        {
            // The match is case-sensitive. Only exactly "DTLS" selects Dtls. Null, "dtls" or any
            // other value falls back to Tls.
            return value switch
                {
                    "DTLS" => ConnectionHandshake.Dtls,
                    _ => ConnectionHandshake.Tls
                };
        }

        /// <summary>
        /// Decompress a deflate-compressed token, skipping the two-byte header in front of the deflate data.
        /// </summary>
        /// <param name="input">Contract</param>
        /// <returns>Decompressed string</returns>
        private static string DecompressToken(byte[] input)
        {
            using var streamContainer = new MemoryStream(input);
            // DeflateStream reads raw deflate data only, so the two zlib header bytes must be
            // consumed first. Their values are not checked.
            streamContainer.ReadByte(); // 0x78, indicates deflate
            streamContainer.ReadByte(); // 0xDA, indicates high performance
            
            // The inflated bytes are read as UTF-8 text, which is then parsed as JSON.
            using var deflateStream = new DeflateStream(streamContainer, CompressionMode.Decompress);
            using var reader = new StreamReader(deflateStream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Converts an encrypted claims token from a client's representation (i.e. JWT) into
        /// an internal representation of the claims token
        /// </summary>
        /// <returns>Claims info.</returns>
        /// <param name="encryptedClaimsToken">Encrypted claim received from the controller.</param>
        public static ClaimsToken ParseClaimsToken(string encryptedClaimsToken)
        {
            var jwtHeader = ParseJwtHeader(encryptedClaimsToken);
            var payload = ParseJwtToBytes(encryptedClaimsToken);
            // Only a header zip value of DEF means compressed. Any other value, including none, is
            // read as plain UTF-8.
            var claimsTokenContract =
                Serializer.ToObject<ClaimsTokenContract>((
                        jwtHeader.Zip == Zip.DEF 
                        ? DecompressToken(payload)
                        : System.Text.Encoding.UTF8.GetString(payload))
                );
            var convertedClaimsToken = ParseConvertedClaimsToken(claimsTokenContract);

            return new ClaimsToken(encryptedClaimsToken, convertedClaimsToken);
        }

        /// <summary>
        /// Parses an authorization response contract from the controller, and extracts entitlements, policies, tampering, etc and
        /// returns a type-safe object
        /// </summary>
        /// <returns>The authorization data.</returns>
        /// <param name="authorizationResponseContract">Authorization response contract.</param>
        public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract authorizationResponseContract)
        {
            List<EntitlementToken> entitlementTokens = new List<EntitlementToken>();
            // A missing Sites list is treated as empty, giving no entitlement tokens.
            foreach (var siteInfoContract in authorizationResponseContract.Sites ?? new List<SiteInfoContract>())
            {
                var entitlementToken = ParseEntitlementToken(siteInfoContract);
                if (entitlementToken != null)
                {
                    entitlementTokens.Add(entitlementToken);
                }
            }

            // Copied so that adding the default rule below does not change the contract's own
            // list.
            var ringfenceRules = new List<RingfenceRuleContract>(authorizationResponseContract.RingfenceRules);
            
            // When device ringfencing is on but no rules were sent, one rule is added that blocks
            // all inbound traffic.
            if (authorizationResponseContract.DeviceRingfence && ringfenceRules.Count == 0)
            {
                var basicRingFence = new RingfenceRuleContract
                {
                    Name = "Basic Ringfence", Actions = new List<RingfenceActionContract>
                    {
                        new RingfenceActionContract { 
                            Action = "block", Direction = "in", 
                            Hosts = new List<string>
                            {
                                "0.0.0.0/0","::/0"
                            }
                        }
                    }
                };
                ringfenceRules.Add(basicRingFence);
            }
            
            // SiteEntitlements is built from Tokens, so the two lists match one-to-one and in the
            // same order.
            return new AuthorizationData(
                entitlementTokens,
                entitlementTokens.Select(token => token.SiteEntitlements).ToList(),
                ringfenceRules, 
                authorizationResponseContract.TamperProofing,
                authorizationResponseContract.ClientUpdateUrl,
                authorizationResponseContract.MessageOfTheDay);
        }

        /// <summary>
        /// Parses a SiteInfoContract, a structure containing information about a specific site
        /// </summary>
        /// <returns>The entitlement token.</returns>
        /// <param name="siteInfoContract">Site info contract.</param>
        private static EntitlementToken ParseEntitlementToken(SiteInfoContract siteInfoContract)
        {
            // Entitlement tokens are always decompressed. Claims tokens instead let the JWT header
            // decide.
            var entitlementTokenContract = Serializer.ToObject<EntitlementTokenContract>(
                    DecompressToken(ParseJwtToBytes(siteInfoContract.EntitlementToken)));

            var entitlementTokenInfo = new EntitlementTokenInfo(entitlementTokenContract.TokenId, entitlementTokenContract.AllocatedIp.V4, entitlementTokenContract.AllocatedIp.V6, DateTime.Parse(entitlementTokenContract.Expires));

            var siteEntitlements = ParseSiteEntitlements(siteInfoContract.SiteName, siteInfoContract.ShortName, entitlementTokenContract);

            // The token string is kept exactly as the site sent it, not re-serialized.
            var serializedEntitlementToken = siteInfoContract.EntitlementToken;

            // Every gateway of a site gets the site's VpnProtocol, and its control channel URL is
            // derived from its host.
            var siteInfo = new SiteInfo(siteInfoContract.SiteName, siteInfoContract.ShortName, siteInfoContract.Description, siteInfoContract.SiteId, siteInfoContract.TokenVersion, siteInfoContract.ApiVersion, siteInfoContract.Routing.Routes, siteInfoContract.Routing.ExcludedRoutes,
                siteInfoContract.Gateways.Select(gateway => new GatewayInfo
                {
                    ControlChannelUrl = CreateControlChannelUrl(gateway.Host),
                    Name = gateway.Name,
                    VpnProtocol = CreateConnectionHandshake(siteInfoContract.VpnProtocol),
                    VpndUrl = gateway.Host,
                    Weight = gateway.Weight
                }).ToList(),
                siteInfoContract.SpaKey,
                siteInfoContract.Routing.EntitlementBasedRouting);

            return new EntitlementToken(serializedEntitlementToken, entitlementTokenInfo, siteInfo, siteEntitlements);
        }

        private static List<AppShortcutContract> ParseAppShortCuts(EntitlementContract contract)
        {
            // A non-empty AppShortcuts list is returned as is, not copied. Otherwise the single
            // AppShortcut, if present, becomes a one-item list. With neither, the result is empty.
            var shortCuts = new List<AppShortcutContract>();
            if (contract.AppShortcuts != null && contract.AppShortcuts.Count > 0)
            {
                return contract.AppShortcuts;
            }

            if (contract.AppShortcut != null)
            {
                shortCuts.Add(contract.AppShortcut);
            }

            return shortCuts;
        }
        
        /// <summary>
        /// Parses an EntitlementTokenContract, potentially containing entitlements for a specific site
        /// </summary>
        /// <returns>The site entitlements.</returns>
        /// <param name="siteName">Site name.</param>
        /// <param name="tokenContract">Token contract.</param>
        private static SiteEntitlements ParseSiteEntitlements(string siteName, string shortName, EntitlementTokenContract tokenContract)
        {
            // Builds one Entitlement per contract entry, keeping order. Action fields are copied
            // one by one.
            var siteEntitlements = new SiteEntitlements
            {
                Name = siteName,
                ShortName = shortName,
                Entitlements = tokenContract.Entitlements.Select(contract =>
                new Entitlement
                {
                    Name = contract.Name,
                    DisplayName = contract.DisplayName,
                    Conditions = contract.Conditions,
                    Actions = contract.Actions.Select(
                        actionContract =>
                        new EntitlementAction
                        {
                            Action = actionContract.Action,
                            Ports = actionContract.Ports,
                            Types = actionContract.Types,
                            Hosts = actionContract.Hosts,
                            Subtype = actionContract.Subtype,
                        }
                    ).ToList(),
                    AppShortcuts = ParseAppShortCuts(contract),
                }
                ).ToList()        
            };

            return siteEntitlements;
        }
    }
}
