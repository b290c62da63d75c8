/*
 * Holds one snapshot of the operating system's proxy settings and turns it into PAC script text.
 * The settings are an auto-config URL plus separate HTTP, HTTPS, FTP and SOCKS entries. The
 * constructor fills every entry with empty strings and disabled flags, so a fresh instance has no
 * null entries. GetProxyAutoConfigScript uses the auto-config URL first, when one is enabled, and
 * downloads the script from it. Otherwise it builds a script only when two or more individual
 * proxies are enabled, and with one or none it returns an empty string.
 */
using System;
using System.IO;
using System.Text;
using Shared.Debug;

namespace Shared.Proxy
{
    public class OsProxyConfig
    {
        private string _proxyAutoConfigUrl;
        private bool _proxyAutoConfigEnabled;
        private ProxyProperties _httpProxy;
        private ProxyProperties _httpsProxy;
        private ProxyProperties _ftpProxy;
        private ProxyProperties _socksProxy;
        
        public string AutoConfigUrl
        {
            get => _proxyAutoConfigUrl;
            set => _proxyAutoConfigUrl = value;
        }
        public bool IsAutoConfigUrlEnabled
        {
            get => _proxyAutoConfigEnabled;
            set => _proxyAutoConfigEnabled = value;
        }
        public ProxyProperties HttpProxy
        {
            get => _httpProxy;
            set => _httpProxy = value;
        }
        public ProxyProperties HttpsProxy
        {
            get => _httpsProxy;
            set => _httpsProxy = value;
        }
        public ProxyProperties FtpProxy
        {
            get => _ftpProxy;
            set => _ftpProxy = value;
        }
        public ProxyProperties SocksProxy
        {
            get => _socksProxy;
            set => _socksProxy = value;
        }
        
        /// <summary>
        /// Counts the enabled entries among the four. For example, with HTTP and SOCKS enabled this
        /// gives 2, which is enough for GetProxyAutoConfigScript to build a script.
        /// </summary>
        public int TotalProxies => (_httpProxy.IsEnabled ? 1 : 0) + 
                                   (_httpsProxy.IsEnabled ? 1 : 0) + 
                                   (_ftpProxy.IsEnabled ? 1 : 0) + 
                                   (_socksProxy.IsEnabled ? 1 : 0);

        public OsProxyConfig()
        {
            // Defaults
            _proxyAutoConfigUrl = "";
            _proxyAutoConfigEnabled = false;
            _httpProxy = new ProxyProperties
            {
                Server = "",
                Port = "",
                IsEnabled = false
            };
            _httpsProxy = new ProxyProperties
            {
                Server = "",
                Port = "",
                IsEnabled = false
            };
            _ftpProxy = new ProxyProperties
            {
                Server = "",
                Port = "",
                IsEnabled = false
            };
            _socksProxy = new ProxyProperties
            {
                Server = "",
                Port = "",
                IsEnabled = false
            };
        }

        /// <summary>
        /// The result is an empty string when nothing applies, when the download fails, or when the
        /// downloaded text has no FindProxyForURL( call. An enabled, non-empty URL returns straight
        /// away, so the individual proxies are not used even if the download fails.
        /// </summary>
        public virtual string GetProxyAutoConfigScript()
        {
            // Get the PAC content
            string pac = "";
            
            // prioritize PAC URL if enabled
            if (_proxyAutoConfigUrl != string.Empty && _proxyAutoConfigEnabled)
            {
                // Any exception from creating, sending or reading the request is logged as a
                // warning and swallowed, so pac stays empty.
                try
                {
                    var httpReq = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(_proxyAutoConfigUrl);
                    // HttpWebRequest.Timeout is in milliseconds, so the caller waits about two
                    // seconds at most for the response.
                    httpReq.Timeout = 2000;
                    httpReq.AllowAutoRedirect = true;
                    httpReq.MaximumAutomaticRedirections = 3;
                    using (var httpRes = (System.Net.HttpWebResponse) httpReq.GetResponse())
                    {
                        var reader = new StreamReader(httpRes.GetResponseStream(), Encoding.UTF8);
                        var response = reader.ReadToEnd();
                        // A cheap sanity check: a response that doesn't look like a PAC script,
                        // such as an HTML error page, is discarded.
                        if (response.Contains("FindProxyForURL("))
                        {
                            pac = response;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Couldn't get the current PAC script content - " + e.Message);
                }
                return pac;
            }
            
            // Construct a PAC if multiple proxy types are enabled
            if (TotalProxies > 1)
            {
                // Example: with HTTP on server A port 8080 and SOCKS on server B port 1080, the
                // function returns PROXY A:8080 for http: URLs and ends with an unconditional
                // SOCKS B:1080 return.
                pac += "function FindProxyForURL(url, host) {\n";
                if (_httpProxy.IsEnabled)
                {
                    pac += "if(url.startsWith('http:')){\n\treturn \"PROXY " + _httpProxy.Server + ":" + _httpProxy.Port + "\";\n}";
                }
                if (_httpsProxy.IsEnabled)
                {
                    pac += "if(url.startsWith('https:')){\n\treturn \"PROXY " + _httpsProxy.Server + ":" + _httpsProxy.Port + "\";\n}";

                }
                if (_ftpProxy.IsEnabled)
                {
                    pac += "if(url.startsWith('ftp:')){\n\treturn \"PROXY " + _ftpProxy.Server + ":" + _ftpProxy.Port + "\";\n}";
                }
                if (_socksProxy.IsEnabled)
                {
                    // This return has no condition and comes after all the scheme checks, so it
                    // catches every URL that no earlier branch returned for.
                    pac += "\n\treturn \"SOCKS " + _socksProxy.Server + ":" + _socksProxy.Port + "\";\n";
                }
                pac += "}\n";
            }
            return pac;
        }
    }
}
