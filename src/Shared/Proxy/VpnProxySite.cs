/*
 * Manages one VPN site's control channel: it picks a gateway, opens a TLS or DTLS tunnel to it
 * through the native OpenSSL shim, and exchanges control messages over that tunnel. Outgoing
 * JSON-RPC text goes through SendTo. SendTo caches login and update-tokens parameters so that
 * Connect can replay them on a new tunnel, and it compresses or fragments large messages. Incoming
 * control packets go to HandleControlPacket, which dispatches on the subtype byte. It updates site
 * status, answers pings, forwards JSON-RPC to the device, diffs dynamic route lists and reacts to
 * app-health reports. It also reassembles fragments and feeds the result back into itself. Several
 * handlers read the gateway chosen by the latest Connect call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Only DataMember properties are serialized, so the tunnel context, cached tokens, fragment
    /// state and dynamic routes stay out of any serialized form.
    /// </summary>
    [DataContract]
    public class VpnProxySite
    {
        /// <summary>
        /// Returns the live list reference. UpdateDynamicRoutes swaps in a new list on every ROUTES
        /// message, so a caller holding an earlier reference keeps seeing the old routes.
        /// </summary>
        public List<string> DynamicRoutes
        {
            get => _dynamicRoutes;
        }

        [DataMember]
        public string Name { get; }

        /// <summary>
        /// Omitted from serialization when null. A null Ip4 also makes the ROUTES handler drop
        /// every IPv4 dynamic route.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }

        /// <summary>
        /// Omitted from serialization when null. A null Ip6 also makes the ROUTES handler drop
        /// every IPv6 dynamic route.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }

        [DataMember]
        public List<string> Routes { get; }

        [DataMember]
        public List<VpnGateway> Gateways { get; }

        [DataMember]
        public List<string> ExcludedRoutes { get; }

        [DataMember]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        [DataMember]
        public bool EntitlementBasedRouting { get; }

        /// <summary>
        /// Starts at -1 in the constructor and is passed to the device's AddSiteRoute and
        /// RemoveSiteRoute calls, so it should be set before dynamic routes arrive.
        /// </summary>
        [DataMember]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// IntPtr.Zero whenever no tunnel is open. Connect sets it, and CloseTunnel or a failed
        /// Connect resets it.
        /// </summary>
        public IntPtr TunnelContext
        {
            get => _tunnelCtx;
        }

        private IntPtr _tunnelCtx = IntPtr.Zero;
        private List<string> _dynamicRoutes = new List<string>();
        private const string _debugName = "VPN Proxy Site";

        /// <summary>
        /// Control packet header: byte 0 is the type (0xfa), byte 1 the subtype, and bytes 2-3 the
        /// big-endian payload length that follows the header.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// One byte at offset 4 carries the compression type for JSON-RPC and ROUTES payloads.
        /// </summary>
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Fragment payload header is 6 bytes: inner subtype, compression byte, then a 4-byte
        /// big-endian count of bytes still to come after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = CTRL_MSG_HDR_SIZE + 2;

        // Adds 5 byte header
        private const int TLS_RECORD_SIZE = 16384;

        // Largest length field value, still need room for fragment header
        private const int MAX_FRAGMENT_DATA_LEN = 65535 - CTRL_FRAGMENT_HDR_SIZE;

        // Message header, fragment header and fragment data
        private const int MAX_PACKET_SIZE = CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + MAX_FRAGMENT_DATA_LEN;

        /// <summary>
        /// Value of byte 0 in every control packet built here.
        /// </summary>
        private const byte VpnTypeCtrl = 0xfa;
        private const byte VpnSubTypeReady = 0x00;
        private const byte VpnSubTypeStatistics = 0x01;
        private const byte VpnSubTypePing = 0x02;
        private const byte VpnSubTypePong = 0x03;
        private const byte VpnSubTypeRulesInPlace = 0x04;
        private const byte VpnSubTypeRoutes = 0x05;
        private const byte VpnSubTypeIpStates = 0x06;
        private const byte VpnSubTypeJsonRpc = 0x07;
        private const byte VpnSubTypeFragment = 0x08;
        private const byte VpnSubTypeAppHealth = 0x09;

        /// <summary>
        /// Compression byte values. Any other value makes the receive side drop the message.
        /// </summary>
        private const byte Uncompressed = 0x00;
        private const byte ZlibCompression = 0x02;

        /// <summary>
        /// Address-family bytes that open each entry in a ROUTES payload.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Gateway, hostname and address used by the latest Connect call. Status reports and
        /// app-health handling read them.
        /// </summary>
        private VpnGateway _currentVpnGateway;
        private string _currentHost;
        private string _currentIP;
        /// <summary>
        /// Set when a RULES message arrives and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady;
        /// <summary>
        /// Protocol version reported by the shim after a successful connect, included in status
        /// updates.
        /// </summary>
        private int _protocolVersion;

        /* Runtime variables */
        private ProxyVpnDevice _vpn;

        /// <summary>
        /// Fragment reassembly state. A null buffer with position 0 means no message is being
        /// reassembled, and any error resets to that state. Subtype and compression come from the
        /// first fragment, and every later fragment must match them.
        /// </summary>
        private byte[] fragmentPacket = null;
        private uint fragmentPacketPos = 0;
        private uint fragmentTotalLength = 0;
        private byte fragmentSubtype;
        private byte fragmentCompression;

        /// <summary>
        /// Last tokens seen in outgoing login or update-tokens requests. Connect replays them, and
        /// Logout clears them.
        /// </summary>
        private string _entitlementToken;
        private string _claimsToken;
        private string _untrustedClaimsToken;
        private int _tokenVersion;

        /// <summary>
        /// Copies the site's settings. The list properties share the site's list instances, because
        /// assigning a List reference does not copy it.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;
            ProxySiteId = -1;
            _vpn = vpn;
        }

        /// <summary>
        /// Returns the host unchanged when it is already an IP literal. Otherwise it resolves the
        /// name and picks one address at random. On a logged socket or I/O failure it returns an
        /// empty string.
        /// </summary>
        private string Lookup(string host)
        {
            var ip = "";
            var address = new IPAddress(0);
            {
                if (IPAddress.TryParse(host, out address))
                {
                    return host;
                }

                try
                {
                    var hostInfo = new IPHostEntry();
                    // Passes 10 as the second argument to DNSLookup.Resolve.
                    DNSLookup.Resolve(host, 10, out hostInfo);
                    var rand = new Random();
                    // A random index spreads connections across every address the name resolves
                    // to.
                    ip = hostInfo.AddressList[rand.Next(0, hostInfo.AddressList.Length)].ToString();
                }
                catch (SocketException e)
                {
                    // DNS lookup failed
                    OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                }
                catch (AggregateException e)
                {
                    // Handle swallows only inner SocketExceptions. If any inner exception is of
                    // another type, Handle throws a new AggregateException that holds those, and
                    // it escapes Lookup.
                    e.Handle((x) =>
                    {
                        if (x is SocketException)
                        {
                            OpenSslWrapper.shim_log_device($"lookup of {host} failed: {x.Message}");
                            return true;
                        }

                        return false;
                    });
                }
                catch (IOException e)
                {
                    // DNS lookup failed
                    OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                }
            }

            return ip;
        }

        /// <summary>
        /// Inspects an outgoing JSON-RPC message and, for login or update-tokens, stores any tokens
        /// it carries. A field that is missing or null keeps the previously cached value, so a
        /// partial update merges into the cache. Parse errors are only logged, so SendTo still
        /// sends messages that are not JSON.
        /// </summary>
        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic jsonObject = JsonConvert.DeserializeObject(msg);
                var method = (string)jsonObject["method"];
                Log.Debug(_debugName.CreateCallerLog($"Method: {method}"));
                if (method != "login" && method != "update-tokens")
                {
                    return;
                }

                var parameters = jsonObject["params"];
                _entitlementToken = (string)parameters["entitlementToken"] ?? _entitlementToken;
                _claimsToken = (string)parameters["claimsToken"] ?? _claimsToken;
                _untrustedClaimsToken = (string)parameters["untrustedClaimsToken"] ?? _untrustedClaimsToken;
                if (parameters["version"] != null)
                {
                    // The version is overwritten only when the message carries one. Otherwise the
                    // earlier value stays and is replayed with the tokens.
                    _tokenVersion = (int)parameters["version"];
                }

                Log.Debug(_debugName.CreateCallerLog("Updated"));
            }
            catch (Exception e)
            {
                Log.Debug(_debugName.CreateCallerLog($"UpdateCachedTokens, got exception: '${e}'"));
            }
        }

        /// <summary>
        /// Rebuilds a login request from whatever tokens are cached and sends it on the current
        /// tunnel. Connect calls this right after a successful connect. Nothing is sent when no
        /// token is cached. The version is added only when it is positive.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug(_debugName.CreateCallerLog("Resending cached tokens"));
            var parameters = new JObject();
            if (_entitlementToken != null)
            {
                parameters.Add("entitlementToken", _entitlementToken);
            }

            if (_claimsToken != null)
            {
                parameters.Add("claimsToken", _claimsToken);
            }

            if (_untrustedClaimsToken != null)
            {
                parameters.Add("untrustedClaimsToken", _untrustedClaimsToken);
            }

            if (parameters.Count > 0)
            {
                if (_tokenVersion > 0)
                {
                    parameters.Add("version", _tokenVersion);
                }

                var login = new JObject
                {
                    {"jsonrpc", "2.0"},
                    {"method", "login"},
                    {"params", parameters},
                    {"id", 13377331}
                };
                // cache is false because these values already come from the cache, so reparsing
                // them would change nothing.
                SendTo(login.ToString(), cache: false);
            }
        }

        /// <summary>
        /// Called by Logout, so the next Connect sends no login replay.
        /// </summary>
        private void ResetCachedTokens()
        {
            _entitlementToken = null;
            _claimsToken = null;
            _untrustedClaimsToken = null;
            _tokenVersion = 0;
        }

        /// <summary>
        /// Picks a gateway in two passes. First it takes a weighted random choice among gateways
        /// that have not been marked dead in the last 30 seconds and whose AppsUnhealthy equals the
        /// minimum. If none qualify, or their weights sum to 0, it falls back to a deterministic
        /// choice. Gateways must not be empty, because Min throws on an empty sequence.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // Pick a gateway weighted by current load
            var lowestLoad = Gateways.Min((gw) => gw.AppsUnhealthy);

            // If we have many with the same health, pick a weighted one, otherwise pick the healthiest one with earliest dead timestamp
            var weightTotal = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= lowestLoad)
                {
                    weightTotal += gw.Weight;
                }
            }

            if (weightTotal > 0)
            {
                // Example: eligible weights 1 and 3 give a total of 4, and pickedWeight falls in
                // 0..3. A value of 0 stops at the first gateway (running total 1 > 0), and values
                // 1-3 stop at the second (running total 4).
                var pickedWeight = (new Random()).Next(0, weightTotal);
                weightTotal = 0;
                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                        gw.AppsUnhealthy <= lowestLoad)
                    {
                        weightTotal += gw.Weight;
                        if (weightTotal > pickedWeight)
                        {
                            return gw;
                        }
                    }
                }
            }

            // Pick gateway that have been down for the longest, or the least unhealthy one
            VpnGateway earliestDead = null;
            // When some gateway reports no unhealthy apps, the fallback takes the one with the
            // oldest DeadAt, the one down longest. Otherwise it takes the one with the fewest
            // unhealthy apps. On ties both keep the earlier gateway in list order, because the
            // comparisons are strict.
            if (lowestLoad == 0)
            {
                earliestDead =
                    Gateways.Aggregate(earliestDead,
                        (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);
            }
            else
            {
                earliestDead =
                    Gateways.Aggregate(earliestDead,
                        (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best,
                        best => best);
            }

            return earliestDead;
        }

        /// <summary>
        /// Connects the site and returns the shim's error code. It clears the chosen gateway's
        /// health and dead marks before trying. On failure it stamps DeadAt with the current time,
        /// which keeps PickGateway off that gateway for 30 seconds, and reports the site Down. On
        /// success it stores the protocol version, replays the cached tokens and reports the site
        /// Connected.
        /// </summary>
        public SslErrorCode Connect(string p12, string ca)
        {
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;
            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // The hostname is passed only when Lookup changed it, meaning the gateway was
            // configured by name. If it was an IP literal, the host argument is empty. If the
            // lookup failed, the IP is empty and the host is the name.
            _currentHost = (_currentIP != _currentVpnGateway.Hostname) ? _currentVpnGateway.Hostname : "";
            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
            // With no SPA configuration, the mode, name and key arguments are all null.
            _tunnelCtx = OpenSslWrapper.shim_connect(_currentHost, _currentIP, _currentVpnGateway.Port, 30, true, _currentVpnGateway.Protocol.Equals("dtls"), p12, ca, SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, ApplicationVersion.Current().Version, out var errorDetails);
            if (_tunnelCtx == IntPtr.Zero)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, errorDetails.error_code);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed with {errorDetails.error_code}."));
            }
            else
            {
                _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);
                ResendCachedTokens();
                _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected,
                    SslErrorCode.NO_ERROR, _protocolVersion);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return errorDetails.error_code;
        }

        /// <summary>
        /// Only clears the cached tokens. The tunnel stays open, and the log line is written only
        /// when a tunnel exists.
        /// </summary>
        public void Logout()
        {
            if (_tunnelCtx != IntPtr.Zero)
            {
                Log.Info(_debugName.CreateCallerLog($"Logging out from Site '{Name}'"));
            }

            ResetCachedTokens();
        }

        /// <summary>
        /// Resets the context field before calling shim_disconnect, so SendTo sees IntPtr.Zero and
        /// returns false instead of writing to the disconnected context. The Down status can be
        /// skipped when the caller reports status itself.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR);
            }

            _tunnelRulesReady = false;
            if (_tunnelCtx == IntPtr.Zero)
            {
                return;
            }

            Log.Info(_debugName.CreateCallerLog($"Closing VpnTunnel from Site '{Name}'"));
            var oldCtx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;
            OpenSslWrapper.shim_disconnect(oldCtx);
        }

        /// <summary>
        /// Expects a 4-byte address in network order and rejects the listed special ranges.
        /// </summary>
        private static bool IsIP4Routeable(byte[] addr)
        {
            if (addr[0] == 0 || // "0.0.0.0/8" //   Current network (only valid as source address)
                addr[0] == 127 || // "127.0.0.0/8" //   Used for loopback addresses to the local host
                (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) || // "255.255.255.255" //  Limited Broadcast
                (addr[0] & 0xf0) == 224 || // "224.0.0.0/4" //  Multicast
                (addr[0] == 169 && addr[1] == 254) // "169.254.0.0/16" //  Link Local
               )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects a 16-byte address in network order and rejects multicast, link-local,
        /// documentation, 6to4, unspecified and loopback addresses.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 0xff || // Multicast: ff00::/8
                (addr[0] == 0xfe &&
                (addr[1] & 0xc0) == 0x80) || // Link Local: fe80::/10
                (addr[0] == 0x20 &&
                ((addr[1] == 0x01 && addr[2] == 0x0d && addr[3] == 0xb8) || addr[1] == 0x02)) // Documentation: 2001:db8::/32 and 6to4: 2002::/16
               )
            {
                return false;
            }

            // Counts the leading zero bytes. All 16 zero means ::, and 15 zeros followed by a
            // final byte of 1 means ::1.
            var i = 0;
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0) break;
            }

            if (i == 16 || // ::
                (i == 15 && addr[15] == 1)) // ::1
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches one control packet on its subtype byte. With checkHeader set, the big-endian
        /// length in bytes 2-3 must equal len - 4. For example, 0x00 0x0c passes only when len is
        /// 16. Without it, the payload length is taken from len, which is how reassembled
        /// fragments, whose length bytes are zero, are passed back in. hdrLen is the payload length
        /// after the 4-byte header.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int hdrLen;
            if (checkHeader)
            {
                hdrLen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + hdrLen != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                hdrLen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // READY reports the site Up using the gateway chosen by the latest Connect.
                    _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up,
                        SslErrorCode.NO_ERROR, _protocolVersion);
                    break;

                case VpnSubTypePing:
                    {
                        Log.Debug(_debugName.CreateCallerLog("PING"));
                        // Send pong back
                        packet[1] = VpnSubTypePong;
                        OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                        Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                        break;
                    }
                case VpnSubTypePong:
                    {
                        Log.Debug(_debugName.CreateCallerLog("PONG"));
                        break;
                    }
                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (_tunnelRulesReady) break;
                    _tunnelRulesReady = true;
                    break;

                case VpnSubTypeJsonRpc:
                    {
                        Log.Debug(_debugName.CreateCallerLog("JSONRPC"));

                        // packet[4] - compression
                        if (hdrLen < 1 + CTRL_COMPRESSION_HDR_SIZE)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                            return;
                        }
                        var compression = packet[CTRL_MSG_HDR_SIZE];
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                        var jsonRpcPacket = packet;
                        var jsonRpcStart = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        hdrLen -= CTRL_COMPRESSION_HDR_SIZE;
                        if (compression == Uncompressed)
                        {
                        }
                        else if (compression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Got compressed SendTo"));
                            // Output room is 64 times the compressed size. The shim returns the
                            // decompressed length, or a negative value on failure, and the message
                            // is then dropped.
                            byte[] unpackBuff = new byte[hdrLen * 64];
                            hdrLen = OpenSslWrapper.shim_unpack(compression, jsonRpcPacket, jsonRpcStart, hdrLen, unpackBuff,
                                unpackBuff.Length);
                            if (hdrLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Failed to unpack SendTo"));
                                return;
                            }

                            jsonRpcPacket = unpackBuff;
                            jsonRpcStart = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                        }

                        // The decoded text is handed to the device under this site's name.
                        _vpn.SendTo(Name, Encoding.UTF8.GetString(jsonRpcPacket, jsonRpcStart, hdrLen));
                        break;
                    }

                case VpnSubTypeRoutes:
                    {
                        Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                        if (!EntitlementBasedRouting)
                        {
                            // Only accept dynamic routes if the Gateway is configured for ebr
                            break;
                        }

                        // A zero-length ROUTES payload counts as an uncompressed empty list, so it
                        // removes every dynamic route.
                        var compression = hdrLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                        var routesPacket = packet;
                        var routesStart = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        var routesLength = hdrLen > 0 ? hdrLen - CTRL_COMPRESSION_HDR_SIZE : 0;
                        if (compression == Uncompressed)
                        {
                        }
                        else if (compression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Got compressed routes"));
                            var unpackBuff = new byte[routesLength * 64];
                            routesLength = OpenSslWrapper.shim_unpack(compression, routesPacket, routesStart, routesLength,
                                unpackBuff,
                                unpackBuff.Length);
                            if (routesLength < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Failed to unpack routes"));
                                return;
                            }
                            routesPacket = unpackBuff;
                            routesStart = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                        }

                        var newDynamicRoutes = new List<string>();
                        var i = routesStart;
                        var dataEnd = routesLength + routesStart;
                        while (i < dataEnd)
                        {
                            if (i + 2 > dataEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {i}/{dataEnd}"));
                                break;
                            }
                            var af = routesPacket[i];
                            int prefixLen = routesPacket[i + 1];
                            i += 2;
                            string newroute = null;
                            if (af == IpRouteInet4 && prefixLen <= 32)
                            {
                                if (i + 4 > dataEnd)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {i}/{dataEnd}"));
                                    break;
                                }
                                byte[] addr = new byte[4];
                                Array.Copy(routesPacket, i, addr, 0, 4);
                                if (Ip4 != null && prefixLen > 0 && IsIP4Routeable(addr))
                                {
                                    newroute = $"{new IPAddress(addr)}/{prefixLen}";
                                }

                                i += 4;
                            }
                            else if (af == IpRouteInet6 && prefixLen <= 128)
                            {
                                if (i + 16 > dataEnd)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {i}/{dataEnd}"));
                                    break;
                                }
                                byte[] addr = new byte[16];
                                Array.Copy(routesPacket, i, addr, 0, 16);
                                if (Ip6 != null && prefixLen > 0 && IsIP6Routeable(addr))
                                {
                                    newroute = $"{new IPAddress(addr)}/{prefixLen}";
                                }

                                i += 16;
                            }
                            else
                            {
                                Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                                break;
                            }

                            // Duplicate routes within one message are kept once.
                            if (newroute == null || newDynamicRoutes.Exists(delegate(string x)
                            {
                                    return x.Equals(newroute);
                            }))
                            {
                                continue;
                            }
                            newDynamicRoutes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }

                        UpdateDynamicRoutes(newDynamicRoutes);
                        break;
                    }
                case VpnSubTypeAppHealth:
                    // Health reports matter only when there is another gateway to switch to.
                    if (Gateways.Count > 1)
                    {
                        // The payload must be exactly 9 bytes. The two big-endian counters sit at
                        // packet offsets 5-8 (total apps) and 9-12 (unhealthy apps), and byte 4 is
                        // not read.
                        if (hdrLen == 2 * CTRL_MSG_HDR_SIZE + 1)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(_debugName.CreateCallerLog(
                                $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                            if (!CheckAppHealth())
                            {
                                // If another gateway now looks healthier, the device is asked to
                                // reconnect this site, which goes back through PickGateway.
                                _vpn.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                        }
                    }

                    break;
                case VpnSubTypeFragment:
                    {
                        // A fragment must carry its 6-byte header plus at least one data byte.
                        // Otherwise any partial reassembly is discarded.
                        if (hdrLen <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }

                        // Bytes 6-9 hold the number of bytes still to come after this fragment.
                        uint fragmentRestLength = GetUInt32(packet, CTRL_FRAGMENT_HDR_SIZE);
                        uint fragmentLength = (uint)(hdrLen - CTRL_FRAGMENT_HDR_SIZE);
                        //  Record header for our buffer
                        if (fragmentPacketPos == 0)
                        {
                            // The first fragment fixes the total as this fragment plus the rest.
                            // The total is computed in ulong and capped so the 5-byte prefix plus
                            // data still fits in an int-sized array.
                            ulong totalLength = (ulong)fragmentRestLength + fragmentLength;
                            if (totalLength > (ulong)(int.MaxValue - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                            {
                                Log.Debug(_debugName.CreateCallerLog("Invalid fragment length"));
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }

                            fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                            fragmentCompression = packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE];
                            fragmentTotalLength = (uint)totalLength;
                            // The buffer starts with room for the 5-byte prefix and just the first
                            // fragment's data.
                            fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentLength];
                        }
                        else
                        {
                            // A later fragment must repeat the first fragment's subtype and
                            // compression, and its own length plus rest must equal what is still
                            // missing. Otherwise the whole message is dropped.
                            if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype || packet[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE] != fragmentCompression ||
                                (ulong)(fragmentTotalLength - fragmentPacketPos) != ((ulong)fragmentRestLength + fragmentLength))
                            {
                                Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                                fragmentPacketPos = 0;
                                fragmentPacket = null;
                                break;
                            }
                        }

                        /* Grow our buffer as data arrives, up to the announced total length */
                        long neededLength = (long)CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos + fragmentLength;
                        // Growth at least doubles the buffer but never exceeds prefix plus total.
                        // Example: with a total of 200000 and 65529-byte fragments, the buffer
                        // starts at 65534 bytes. The second fragment needs 131063, doubling gives
                        // 131068, and that is below 200005, so it becomes 131068.
                        if (fragmentPacket.Length < neededLength)
                        {
                            long fullLength = (long)CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentTotalLength;
                            long newLength = Math.Min(Math.Max(neededLength, 2L * fragmentPacket.Length), fullLength);
                            Array.Resize(ref fragmentPacket, (int)newLength);
                        }

                        /* Append the fragment to our buffer */
                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket,
                            CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos, fragmentLength);
                        fragmentPacketPos += fragmentLength;

                        /* Handle reassembled packet when we have received all data */
                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            // Builds a normal control header for the whole message. The length
                            // bytes are zero because the total can exceed 16 bits, so the
                            // recursive call runs without checkHeader and uses the passed length
                            // instead.
                            fragmentPacket[0] = VpnTypeCtrl;
                            fragmentPacket[1] = fragmentSubtype;
                            fragmentPacket[2] = fragmentPacket[3] = 0x00;
                            fragmentPacket[4] = fragmentCompression;

                            HandleControlPacket(fragmentPacket,
                                    CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (int)fragmentTotalLength);
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Returns false when some gateway outside the 120-second dead window reports fewer
        /// unhealthy apps than the current one. Before comparing, it resets reports older than 600
        /// seconds to zero, so stale data stops counting. The current gateway never beats itself,
        /// because the comparison is strict. Example: current 3 unhealthy, another 1 unhealthy and
        /// not recently dead, so the result is false.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;
            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gw.Id}'"));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }

                }
            }

            foreach (var gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog($"Unhealthy gateway detected"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a big-endian 32-bit value. For example, bytes 00 00 01 02 give 258.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return (uint)x[pos + 0] << 24 | (uint)x[pos + 1] << 16 | (uint)x[pos + 2] << 8 | (uint)x[pos + 3];
        }

        /// <summary>
        /// Applies a new dynamic route list as a diff against the previous one. Old routes missing
        /// from the new list are removed from the device. New routes are added only if they were
        /// not already dynamic and are not among the static Routes. The new list then replaces the
        /// old one.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes)
        {
            // Remove stale routes
            foreach (var route in _dynamicRoutes)
            {
                if (!routes.Exists((x) => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was removed, removing from SdpProxy"));
                    _vpn.RemoveSiteRoute(ProxySiteId, route);
                }
            }

            // Add new routes
            foreach (var route in routes)
            {
                // If contained in old list, route was already added, if yet contained in static routes, the client already knows about it
                if (!_dynamicRoutes.Exists((x => x.Equals(route))) && !Routes.Exists(((x) => x.Equals(route))))
                {
                    Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was added, updating in SdpProxy"));
                    _vpn.AddSiteRoute(ProxySiteId, route);
                }
            }

            _dynamicRoutes = routes;
        }

        /// <summary>
        /// Sends one JSON-RPC message as a control packet and returns true only when every byte is
        /// written. Messages over 100 bytes are zlib-packed when the result fits in the original
        /// size. Payloads longer than 65535 bytes are split into fragment packets. Over DTLS,
        /// anything beyond one 16384-byte record is refused instead of fragmented.
        /// </summary>
        public bool SendTo(string msg, bool cache = true)
        {
            if (cache)
            {
                UpdateCachedTokens(msg);
            }

            var msgData = Encoding.UTF8.GetBytes(msg);
            var msgLen = msgData.Length;
            byte[] packet = new byte[CTRL_MSG_HDR_SIZE + 1 + msgLen];
            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;
            // The plain copy goes in first, so a failed or oversized compression leaves a valid
            // uncompressed payload in place.
            Buffer.BlockCopy(msgData, 0, packet, CTRL_MSG_HDR_SIZE + 1, msgLen);
            if (msgLen > 100)
            {
                // Output is limited to the original length, so compression is used only when it
                // does not grow the message.
                int zmsgLen = OpenSslWrapper.shim_pack(ZlibCompression, msgData, msgLen, packet, CTRL_MSG_HDR_SIZE + 1, msgLen);
                if (zmsgLen > 0)
                {
                    msgLen = zmsgLen;
                    packet[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }

            // From here msgLen is the payload length after the header, which is what bytes 2-3
            // carry.
            msgLen = msgLen + 1; // 1 byte for compression header

            bool success = false;
            // The 4 is the control header. DTLS messages are never fragmented here.
            if (msgLen + 4 > TLS_RECORD_SIZE &&
                _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {msgLen + 4}"));
                return false;
            }
            else if (msgLen > 65535)
            {
                success = true;  // Assume it will succeed and stop processing when writing fails
                int pos = 0;
                msgLen = msgLen - 1; // Compression header of original message is not copied to fragments
                // Example: a 70000-byte message is sent as fragments of 65529 and 4471 bytes. The
                // first has rest 4471 and length field 65535, and the second has rest 0 and length
                // field 4477.
                byte[] fragPacket = new byte[MAX_PACKET_SIZE];
                while (pos < msgLen)
                {
                    fragPacket[0] = VpnTypeCtrl;
                    fragPacket[1] = VpnSubTypeFragment;
                    int fragLen = msgLen - pos;
                    if (fragLen > MAX_FRAGMENT_DATA_LEN)
                    {
                        fragLen = MAX_FRAGMENT_DATA_LEN;
                    }

                    // The length field counts the 6-byte fragment header plus data, at most 65535.
                    fragPacket[2] = (byte)((fragLen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragPacket[3] = (byte)((fragLen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragPacket[4] = VpnSubTypeJsonRpc;
                    // Every fragment repeats the whole message's compression byte, as the receive
                    // side requires.
                    fragPacket[5] = packet[CTRL_MSG_HDR_SIZE];
                    int pLeft = msgLen - pos - fragLen;
                    fragPacket[6] = (byte)((pLeft & 0xff000000) >> 24);
                    fragPacket[7] = (byte)((pLeft & 0x00ff0000) >> 16);
                    fragPacket[8] = (byte)((pLeft & 0x0000ff00) >> 8);
                    fragPacket[9] = (byte)(pLeft & 0x000000ff);
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + 1 + pos, fragPacket, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragLen);
                    // A missing tunnel or a short write stops the loop and makes the call return
                    // false. Fragments already sent are not recalled.
                    if ((_tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, fragPacket, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragLen, 0) : -1) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragLen)
                    {
                        success = false;
                        break;
                    }

                    pos += fragLen;
                }
            }
            else
            {
                packet[2] = (byte)(msgLen / 256);
                packet[3] = (byte)(msgLen % 256);
                // Without a tunnel the write is skipped and the result is false.
                success = (_tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, packet, CTRL_MSG_HDR_SIZE + msgLen, 0) : -1) == CTRL_MSG_HDR_SIZE + msgLen;
            }

            return success;
        }
    }
}
