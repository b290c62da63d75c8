// Stands in for a SAML identity provider's sign-in page and for the download server, on the plain-HTTP port:
// GET /idp/<provider> shows a username/password form; a right POST answers an auto-submitting form that posts the
// SAMLResponse it issued to the provider's redirectUrl (the client's assertion consumer URL). GET /downloads/<file>
// serves the client update file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Server;

namespace Hosts
{
    internal sealed class IdentityProviderPage
    {
        private static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);
        private readonly HostsConfig _config;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Issued> _issued = new Dictionary<string, Issued>();

        public IdentityProviderPage(HostsConfig config)
        {
            _config = config;
        }

        public int Port { get; set; }

        public string PageUrl(ProviderEntry provider)
        {
            return $"http://127.0.0.1:{Port}/idp/{Uri.EscapeDataString(provider.Name)}";
        }

        public string DownloadUrl(FileEntry file)
        {
            return $"http://127.0.0.1:{Port}/downloads/{Uri.EscapeDataString(file.Filename)}";
        }

        /// <summary>The user a SAML response was issued for, if this page issued it (for the provider, when given) and it is still valid.</summary>
        public UserEntry Check(string samlResponse, ProviderEntry provider)
        {
            lock (_lock)
            {
                return samlResponse != null && _issued.TryGetValue(samlResponse.Trim(), out var issued) &&
                       issued.Expires > DateTime.UtcNow && (provider == null || issued.Provider == provider.Name)
                    ? _config.FindUser(issued.Username)
                    : null;
            }
        }

        public HttpReply Handle(HttpRequest request)
        {
            var path = request.Path.Uri.Split('?')[0];
            if (path.StartsWith("/idp/", StringComparison.Ordinal))
            {
                var provider = _config.FindProvider(Uri.UnescapeDataString(path.Substring(5)));
                if (provider == null || !provider.IsSaml)
                {
                    return HttpReply.Html(Page("Unknown identity provider", "<p>No such SAML identity provider.</p>"), 404);
                }
                return request.Method == HttpMethod.Post ? SignIn(provider, Form(request.Body)) : LoginForm(provider, null, 200);
            }
            var file = _config.ClientUpdate;
            if (request.Method == HttpMethod.Get && file != null && path == "/downloads/" + Uri.EscapeDataString(file.Filename))
            {
                return new HttpReply { ContentType = "application/octet-stream", Body = file.Bytes };
            }
            return HttpReply.Html(Page("Not found", "<p>Not found.</p>"), 404);
        }

        private HttpReply SignIn(ProviderEntry provider, Dictionary<string, string> form)
        {
            form.TryGetValue("username", out var username);
            form.TryGetValue("password", out var password);
            var user = _config.FindUser(username);
            if (!provider.Has(user) || user.Password != password)
            {
                Log.Info($"Identity provider {provider.Name}: sign-in of '{username}' refused.");
                return LoginForm(provider, "Wrong username or password.", 401);
            }
            var response = Issue(provider, user);
            Log.Info($"Identity provider {provider.Name}: SAML response issued for {user.Name}, posted to {provider.RedirectUrl}.");
            var html = $"<form method=\"post\" action=\"{Encode(provider.RedirectUrl)}\">" +
                       $"<input type=\"hidden\" name=\"SAMLResponse\" value=\"{Encode(response)}\"/>" +
                       "<noscript><button type=\"submit\">Continue</button></noscript></form>" +
                       "<script>document.forms[0].submit();</script>";
            return HttpReply.Html(Page("Signing in", html));
        }

        private string Issue(ProviderEntry provider, UserEntry user)
        {
            var now = DateTime.UtcNow;
            var id = "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var xml = "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" " +
                      "xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" " +
                      $"ID=\"{id}\" Version=\"2.0\" IssueInstant=\"{MintedToken.Iso(now)}\" Destination=\"{Encode(provider.RedirectUrl)}\">" +
                      $"<saml:Issuer>{Encode(PageUrl(provider))}</saml:Issuer>" +
                      $"<saml:Assertion ID=\"{id}a\"><saml:Subject><saml:NameID>{Encode(user.Name)}</saml:NameID></saml:Subject>" +
                      $"<saml:Conditions NotOnOrAfter=\"{MintedToken.Iso(now.Add(Validity))}\"/></saml:Assertion></samlp:Response>";
            // Under the SAML POST binding an identity provider signs each assertion; this stub
            // issues the XML unsigned, and Check accepts only responses this page issued, matched
            // by their exact base64 text.
            var response = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
            lock (_lock)
            {
                _issued[response] = new Issued { Provider = provider.Name, Username = user.Name, Expires = now.Add(Validity) };
            }
            return response;
        }

        private static HttpReply LoginForm(ProviderEntry provider, string error, int code)
        {
            var html = (error == null ? "" : $"<p><b>{Encode(error)}</b></p>") +
                       "<form method=\"post\"><p><label>Username <input name=\"username\"/></label></p>" +
                       "<p><label>Password <input type=\"password\" name=\"password\"/></label></p>" +
                       "<p><button type=\"submit\">Sign in</button></p></form>";
            return HttpReply.Html(Page(provider.DisplayName, html), code);
        }

        private static string Page(string title, string body)
        {
            return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>{Encode(title)}</title></head>" +
                   $"<body><h1>{Encode(title)}</h1>{body}</body></html>";
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        private static Dictionary<string, string> Form(string body)
        {
            return (body ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => Decode(pair[0]), pair => pair.Length > 1 ? Decode(pair[1]) : "");
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private class Issued
        {
            public string Provider { get; set; }
            public string Username { get; set; }
            public DateTime Expires { get; set; }
        }
    }
}
