// Stands in for the Controller's REST API (API version 4): identity providers,
// sign-in with passwords, SAML responses or signed data, MFA on-boarding and OTP remedies, claims and entitlement
// tokens, VPN certificates signed by its CA, and device scripts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Hosts
{
    internal sealed class Controller
    {
        public const int ApiVersion = 4;
        public const int GatewayApiVersion = 4;
        private const string AcceptPrefix = "application/vnd.torlavio.client-v";

        private readonly HostsConfig _config;
        private readonly CertificateAuthority _ca;
        private readonly TokenRegistry _tokens;
        private readonly Mfa _mfa;
        private readonly IdentityProviderPage _page;
        private readonly Dictionary<string, Func<HttpRequest, HttpReply>> _posts;
        private readonly Dictionary<string, Func<MintedToken, HttpRequest, HttpReply>> _signedInPosts;

        public Controller(HostsConfig config, CertificateAuthority ca, TokenRegistry tokens, Mfa mfa, IdentityProviderPage page)
        {
            _config = config;
            _ca = ca;
            _tokens = tokens;
            _mfa = mfa;
            _page = page;
            _posts = new Dictionary<string, Func<HttpRequest, HttpReply>>
            {
                ["/login"] = Login,
                ["/login/otp/initialize"] = LoginOtpInitialize,
                ["/login/otp"] = LoginOtp
            };
            _signedInPosts = new Dictionary<string, Func<MintedToken, HttpRequest, HttpReply>>
            {
                ["/login/refresh"] = Refresh,
                ["/authorization"] = Authorize,
                ["/certificate/sign"] = SignCertificate,
                ["/claims-token/otp/initialize"] = OtpInitialize,
                ["/claims-token/otp"] = Otp,
                ["/claims-token/password"] = EnterPassword,
                ["/device-scripts/download"] = DownloadScripts
            };
        }

        public HttpReply Handle(HttpRequest request)
        {
            var accept = HttpHost.Header(request, "Accept") ?? "";
            var at = accept.IndexOf(AcceptPrefix, StringComparison.Ordinal);
            if (at >= 0 && !accept.Substring(at + AcceptPrefix.Length).StartsWith(ApiVersion + "+", StringComparison.Ordinal))
            {
                return HttpReply.Of(new ControllerErrorContract
                {
                    Id = "unsupported_version", Message = $"Only API version {ApiVersion} is supported.",
                    MinSupportedVersion = ApiVersion, MaxSupportedVersion = ApiVersion
                }, 406);
            }
            var path = request.Path.Uri.Split('?')[0].TrimEnd('/');
            if (request.Method == HttpMethod.Get)
            {
                return Get(path);
            }
            if (request.Method != HttpMethod.Post)
            {
                return HttpReply.Error(405, "method_not_allowed", "Method not allowed.");
            }
            if (_posts.TryGetValue(path, out var post))
            {
                return post(request);
            }
            if (!_signedInPosts.TryGetValue(path, out var signedInPost))
            {
                return HttpReply.Error(404, "not_found", "Not found.");
            }
            var bearer = HttpHost.Header(request, "Authorization") ?? "";
            var token = bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer.Substring(7).Trim() : null;
            var status = _tokens.CheckClaimsToken(token);
            return status == TokenStatus.Valid
                ? signedInPost(_tokens.Find(token), request)
                : HttpReply.Error(401, "token_" + status.ToString().ToLowerInvariant(), $"The claims token is {status.ToString().ToLowerInvariant()}.");
        }

        private HttpReply Get(string path)
        {
            const string names = "/identity-providers/names";
            if (path == "/certificate-authority")
            {
                var ca = _ca.Certificate;
                return HttpReply.Of(new CertificateContract
                {
                    Version = ca.Version, Serial = ca.SerialNumber, Issuer = ca.Issuer, Subject = ca.Subject,
                    ValidFrom = MintedToken.Iso(ca.NotBefore), ValidTo = MintedToken.Iso(ca.NotAfter),
                    SubjectPublicKey = Convert.ToBase64String(ca.PublicKey.ExportSubjectPublicKeyInfo()),
                    Certificate = _ca.DerBase64, CertificatePem = ca.ExportCertificatePem()
                });
            }
            if (path == names)
            {
                return HttpReply.Of(new ProviderNamesContract { Data = _config.IdentityProviders.Select(Describe).ToList() });
            }
            ProviderEntry provider = null;
            if (path.StartsWith(names + "/", StringComparison.Ordinal))
            {
                var name = Uri.UnescapeDataString(path.Substring(names.Length + 1));
                provider = _config.IdentityProviders.FirstOrDefault(p =>
                    string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase)) ?? _config.FindProvider(name);
            }
            else if (path.StartsWith("/identity-providers/", StringComparison.Ordinal) &&
                     Guid.TryParse(path.Substring("/identity-providers/".Length), out var id))
            {
                provider = _config.IdentityProviders.FirstOrDefault(p => p.Id == id);
            }
            else if (path != "/certificate-authority/next")
            {
                return HttpReply.Error(404, "not_found", "Not found.");
            }
            return provider == null
                ? HttpReply.Error(404, "not_found", path.EndsWith("/next") ? "There is no next certificate authority." : "No such identity provider.")
                : HttpReply.Of(Describe(provider));
        }

        private static ProviderNameObject Describe(ProviderEntry provider)
        {
            return new ProviderNameObject
            {
                Id = provider.Id, Name = provider.Name, DisplayName = provider.DisplayName, Type = provider.Type,
                RedirectUrl = provider.IsSaml ? provider.RedirectUrl : null
            };
        }

        private HttpReply Login(HttpRequest request)
        {
            var login = Body<LoginContract>(request);
            var user = SignIn(login, out var provider, out var refused);
            if (user == null)
            {
                return refused;
            }
            if (provider.MfaOnBoarding && !_mfa.HasCookie(login.OnBoardingCookie, provider, user, login.DeviceId))
            {
                Log.Info($"{user.Name} must on-board with {user.MfaKind} on device {login.DeviceId}.");
                return HttpReply.Of(new OnBoardingRestErrorContract
                {
                    Id = "otp_required", Message = "Multi-factor authentication on-boarding is required.", OtpRequired = true,
                    OtpMessage = OnBoardingMessage(user), Username = user.Name
                }, 412);
            }
            return Authenticated(provider, user, login.DeviceId, NewClaims(provider, user, login), null);
        }

        private HttpReply LoginOtpInitialize(HttpRequest request)
        {
            var user = SignIn(Body<LoginContract>(request), out _, out var refused);
            return user == null ? refused : HttpReply.Of(_mfa.Initialize(user));
        }

        private HttpReply LoginOtp(HttpRequest request)
        {
            var login = Body<LoginContract>(request);
            var user = SignIn(login, out var provider, out var refused);
            if (user == null)
            {
                return refused;
            }
            var error = _mfa.Verify(user, login.Otp?.Otp, login.Otp?.State);
            if (error != null)
            {
                Log.Info($"On-boarding of {user.Name} refused: {error}");
                return HttpReply.Error(401, "invalid_otp", error);
            }
            var cookie = _mfa.IssueCookie(provider, user, login.DeviceId);
            Log.Info($"{user.Name} on-boarded with {user.MfaKind} on device {login.DeviceId}.");
            return Authenticated(provider, user, login.DeviceId, NewClaims(provider, user, login), cookie);
        }

        private HttpReply Refresh(MintedToken claims, HttpRequest request)
        {
            var provider = _config.FindProvider(claims.Provider);
            var user = _config.FindUser(claims.Username);
            return provider == null || !provider.Has(user)
                ? HttpReply.Error(401, "unauthorized", "The user or identity provider no longer exists.")
                : Authenticated(provider, user, claims.DeviceId, new Dictionary<string, object>(claims.PlainClaims), null);
        }

        private HttpReply Authorize(MintedToken claims, HttpRequest request)
        {
            var body = Serializer.ToObject<JObject>(request.Body ?? "") ?? new JObject();
            TokenRegistry.LogUntrustedClaims($"/authorization from {claims.Username}", (string)body["untrustedClaimsToken"]);
            var user = _config.FindUser(claims.Username);
            var sites = user?.Sites.Select(name => Site(claims, user, _config.FindSite(name))).ToList() ?? new List<SiteInfoContract>();
            Log.Info($"Entitlement tokens for {claims.Username}: {string.Join(", ", sites.Select(site => site.SiteName))}");
            return HttpReply.Of(new AuthorizationResponseContract
            {
                Sites = sites,
                ClientUpdateUrl = user != null && user.ClientUpdate && _config.ClientUpdate != null
                    ? _page.DownloadUrl(_config.ClientUpdate)
                    : null,
                MessageOfTheDay = _config.MessageOfTheDay
            });
        }

        private SiteInfoContract Site(MintedToken claims, UserEntry user, SiteEntry site)
        {
            var payload = new EntitlementTokenContract
            {
                AllocatedIp = new AllocatedIpContract
                {
                    V4 = $"100.64.{_config.Sites.IndexOf(site) + 1}.{_config.Users.IndexOf(user) + 2}"
                },
                GatewayIds = site.Gateways.Select(gateway => gateway.Name).ToList(),
                Entitlements = site.Entitlements.Select(entitlement => new EntitlementContract
                {
                    Name = entitlement.Name,
                    DisplayName = entitlement.DisplayName ?? entitlement.Name,
                    Conditions = new List<string>(),
                    Actions = entitlement.Actions.Select(action => new ActionContract
                    {
                        Action = action.Action, Subtype = action.Subtype, Hosts = action.Hosts ?? new List<string>(),
                        Ports = action.Ports ?? new List<string>(), Types = action.Types ?? new List<string>()
                    }).ToList(),
                    AppShortcuts = entitlement.AppShortcuts
                }).ToList()
            };
            return new SiteInfoContract
            {
                TokenVersion = 1, ApiVersion = GatewayApiVersion, SiteId = site.Id.ToString(), SiteName = site.Name,
                ShortName = site.ShortName, Description = site.Description, VpnProtocol = site.VpnProtocol,
                Gateways = site.Gateways.Select(gateway => new GatewayContract
                {
                    Name = gateway.Name, Host = "127.0.0.1:" + gateway.Port, Weight = gateway.Weight
                }).ToList(),
                Routing = new RoutingContract { Routes = site.Routes, ExcludedRoutes = site.ExcludedRoutes },
                EntitlementToken = _tokens.MintEntitlementToken(claims, site.Name, payload).Token
            };
        }

        private HttpReply SignCertificate(MintedToken claims, HttpRequest request)
        {
            var pem = Body<PublicKeyContract>(request).PublicKey ?? "";
            var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----"))));
            var publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(der, out _);
            var subject = TokenRegistry.DistinguishedName(claims.DeviceId, claims.Username, claims.Provider);
            using var certificate = _ca.IssueClientCertificate(subject, publicKey);
            Log.Info($"VPN certificate signed for {subject}.");
            return HttpReply.Of(new CertificateContract
            {
                Version = certificate.Version, Serial = certificate.SerialNumber, Issuer = certificate.Issuer,
                Subject = certificate.Subject, ValidFrom = MintedToken.Iso(certificate.NotBefore),
                ValidTo = MintedToken.Iso(certificate.NotAfter), Certificate = Convert.ToBase64String(certificate.RawData),
                CertificatePem = certificate.ExportCertificatePem()
            });
        }

        private HttpReply OtpInitialize(MintedToken claims, HttpRequest request)
        {
            var body = Body<OtpInitializeRequestContract>(request);
            var user = _config.FindUser(claims.Username);
            if (!Guid.TryParse(body.ProviderId, out var id) || _config.IdentityProviders.All(p => p.Id != id))
            {
                return HttpReply.Error(404, "not_found", "No such identity provider.");
            }
            if (user == null || (body.UserPassword != null && body.UserPassword != user.Password))
            {
                return HttpReply.Error(401, "invalid_credentials", "The password is not valid.");
            }
            return HttpReply.Of(_mfa.Initialize(user));
        }

        private HttpReply Otp(MintedToken claims, HttpRequest request)
        {
            var body = Body<RadiusOtpContract>(request);
            var user = _config.FindUser(claims.Username);
            var error = user == null ? "Unknown user." : _mfa.Verify(user, body.Otp, body.State);
            if (error != null)
            {
                Log.Info($"OTP of {claims.Username} refused: {error}");
                return HttpReply.Error(401, "invalid_otp", error);
            }
            return Remedied(claims, user, "otp", body.ClaimSuffix);
        }

        private HttpReply EnterPassword(MintedToken claims, HttpRequest request)
        {
            var body = Body<EnterPasswordContract>(request);
            var user = _config.FindUser(claims.Username);
            var proven = body.SamlResponse != null ? _page.Check(body.SamlResponse, null)
                : body.SignedData != null ? SignedBy(body.SignedData)
                : user != null && body.Password == user.Password ? user : null;
            if (user == null || proven != user)
            {
                Log.Info($"Password remedy of {claims.Username} refused.");
                return HttpReply.Error(401, "invalid_credentials", "The credentials are not valid.");
            }
            return Remedied(claims, user, "password", body.ClaimSuffix);
        }

        private HttpReply DownloadScripts(MintedToken claims, HttpRequest request)
        {
            var names = (Body<JObject>(request)["names"] as JArray)?.Select(name => (string)name).ToList() ?? new List<string>();
            var files = _config.DeviceScripts.Where(script => names.Contains(script.Name)).ToList();
            Log.Info($"Device scripts for {claims.Username}: {string.Join(", ", files.Select(file => file.Filename))}");
            return HttpReply.Of(new DeviceScriptFilesContract
            {
                Data = files.Select(file => new DeviceScriptFileContract { Name = file.Name, Filename = file.Filename, File = file.Bytes }).ToList()
            });
        }

        /// <summary>A new claims token with the remedy's claim added: plainClaims[kind][claimSuffix] = time of the proof.</summary>
        private HttpReply Remedied(MintedToken claims, UserEntry user, string kind, string claimSuffix)
        {
            var plainClaims = new Dictionary<string, object>(claims.PlainClaims);
            var proofs = plainClaims.TryGetValue(kind, out var earlier) && earlier is Dictionary<string, object> map
                ? new Dictionary<string, object>(map)
                : new Dictionary<string, object>();
            proofs[claimSuffix ?? ""] = MintedToken.Iso(DateTime.UtcNow);
            plainClaims[kind] = proofs;
            Log.Info($"{kind} remedy '{claimSuffix}' passed by {user.Name}.");
            return Authenticated(_config.FindProvider(claims.Provider), user, claims.DeviceId, plainClaims, null);
        }

        /// <summary>Authenticates a login by its provider's kind; null with the refusal (303, 401, 404) otherwise.</summary>
        private UserEntry SignIn(LoginContract login, out ProviderEntry provider, out HttpReply refused)
        {
            provider = _config.FindProvider(login.ProviderName);
            refused = null;
            if (provider == null)
            {
                refused = HttpReply.Error(404, "not_found", $"No identity provider '{login.ProviderName}'.");
                return null;
            }
            if (string.IsNullOrEmpty(login.DeviceId))
            {
                refused = HttpReply.Error(400, "bad_request", "The deviceId is missing.");
                return null;
            }
            if (provider.IsSaml && string.IsNullOrEmpty(login.SAMLResponse))
            {
                refused = HttpReply.SeeOther(_page.PageUrl(provider), "Sign in at the identity provider.");
                return null;
            }
            var user = provider.IsSaml ? _page.Check(login.SAMLResponse, provider)
                : provider.IsCertificate ? SignedBy(login.SignedData)
                : _config.FindUser(login.Username);
            if (!provider.Has(user) || (!provider.IsSaml && !provider.IsCertificate && user.Password != login.Password))
            {
                Log.Info($"Sign-in with {provider.Name} refused (user '{login.Username ?? user?.Name}').");
                refused = HttpReply.Error(401, "invalid_credentials", provider.IsSaml ? "The SAML response is not valid."
                    : provider.IsCertificate ? "The certificate sign-in is not valid." : "Wrong username or password.");
                return null;
            }
            return user;
        }

        /// <summary>The user whose CA-issued certificate (CN = user name) signed the data, or null.</summary>
        private UserEntry SignedBy(SignedData signed)
        {
            try
            {
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed?.Certificate ?? ""));
                using var key = certificate.GetRSAPublicKey();
                byte[] data;
                try
                {
                    data = Convert.FromBase64String(signed.Data);
                }
                catch (FormatException)
                {
                    data = Encoding.UTF8.GetBytes(signed.Data);
                }
                if (key == null || !_ca.Issued(certificate) ||
                    !key.VerifyData(data, Convert.FromBase64String(signed.Signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }
                return _config.FindUser(certificate.GetNameInfo(X509NameType.SimpleName, false));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                Log.Info($"Signed data refused: {e.Message}");
                return null;
            }
        }

        private static Dictionary<string, object> NewClaims(ProviderEntry provider, UserEntry user, LoginContract login)
        {
            return new Dictionary<string, object>
            {
                ["username"] = user.Name, ["identityProvider"] = provider.Name, ["deviceId"] = login.DeviceId,
                ["platform"] = login.Platform ?? "", ["hostname"] = login.Hostname ?? ""
            };
        }

        private HttpReply Authenticated(ProviderEntry provider, UserEntry user, string deviceId,
            Dictionary<string, object> plainClaims, string onBoardingCookie)
        {
            var claims = _tokens.MintClaimsToken(provider.Name, user.Name, deviceId, plainClaims);
            var scripts = _config.DeviceScripts.Where(script => user.Scripts.Contains(script.Name)).ToList();
            var response = Serializer.ToObject<AuthenticationResponseContract>("{\"dnsServers\":[],\"dnsSearchDomains\":[]}");
            response.ClaimsToken = claims.Token;
            response.OnBoardingCookie = onBoardingCookie;
            response.FipsEnabled = user.Fips;
            response.OnDemandClaims = scripts.Select(script => new OnDemandClaimContract
            {
                Command = "runScript", ClaimName = script.Name, Parameters = new Dictionary<string, string> { ["name"] = script.Name }
            }).ToList();
            response.DeviceScriptChecksums = scripts.Select(script => new DeviceScriptChecksumContract
            {
                Name = script.Name, Filename = script.Filename,
                Checksum = Convert.ToHexString(MD5.HashData(script.Bytes)).ToLowerInvariant(),
                ChecksumSha256 = Convert.ToHexString(SHA256.HashData(script.Bytes)).ToLowerInvariant()
            }).ToList();
            if (user.PasswordExpiresInDays > 0)
            {
                response.PasswordWarning = new PasswordWarningContract
                {
                    Message = $"Your password expires in {user.PasswordExpiresInDays} days.",
                    Expires = MintedToken.Iso(DateTime.UtcNow.AddDays(user.PasswordExpiresInDays))
                };
            }
            Log.Info($"Claims token {claims.Id} for {user.Name} with {provider.Name} on device {deviceId}.");
            return HttpReply.Of(response);
        }

        private static string OnBoardingMessage(UserEntry user)
        {
            switch (user.MfaKind)
            {
                case "radius":
                    return "%RADIUS_MESSAGE%";
                case "push":
                    return "Approve the sign-in request on your phone.";
                case "fido2":
                    return "Use your security key to complete the sign-in.";
                default:
                    return "Enter the code from your authenticator app.";
            }
        }

        private static T Body<T>(HttpRequest request) where T : class
        {
            return Serializer.ToObject<T>(request.Body ?? "") ?? throw new FormatException("The request body is missing.");
        }
    }
}
