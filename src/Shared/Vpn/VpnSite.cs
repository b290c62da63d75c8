/*
 * Holds one VPN site's configuration and runs a background thread that keeps a TLS or DTLS tunnel
 * to one of the site's gateways open through the OpenSslWrapper shim, reconnecting after each
 * failure. The packet loop sends ordinary packets to the IVpnDevice and passes packets whose first
 * byte is the control type to HandleControlPacket. That method handles ready, ping, rules,
 * JSON-RPC, route, fragment and app-health messages. Outgoing JSON-RPC goes through SendTo, which
 * may compress and fragment it and caches login tokens so Connect can resend them. Threads
 * coordinate through _tunnelCtx, _keepConnecting and _connectionRun.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility;

namespace Shared.Vpn
{
    /// <summary>
    /// Only the DataMember properties form the serialized configuration; tunnel, token and fragment
    /// state live in private fields and are not serialized.
    /// </summary>
    [DataContract]
    public class VpnSite
    {
        /// <summary>
        /// Control header layout: byte 0 is the type, byte 1 the subtype, and bytes 2-3 a
        /// big-endian payload length, as SendTo writes it and HandleControlPacket checks it when
        /// checkHeader is set.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Fragment header layout: the inner subtype, the inner compression byte, then a 4-byte
        /// big-endian count of data bytes still to come after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// 16384 bytes; SendTo refuses DTLS control messages whose header plus payload exceed this.
        /// </summary>
        private const int TLS_RECORD_SIZE = 1 << 14;
        /// <summary>
        /// 65529 + 6 = 65535, so a full fragment's payload length still fits the 16-bit header
        /// field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// 65529 + 6 + 4 = 65539; sizes both the receive buffer and the outgoing fragment buffer.
        /// </summary>
        private const int MAX_PACKET_SIZE = MAX_FRAGMENT_DATA_LEN + CTRL_FRAGMENT_HDR_SIZE + CTRL_MSG_HDR_SIZE;

        /// <summary>
        /// A packet whose first byte is 250 is a control message; every other packet is tunnelled
        /// traffic passed to the device.
        /// </summary>
        private const byte VpnTypeCtrl = 250;
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;

        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;

        /// <summary>
        /// Address family tags used in each entry of a ROUTES message.
        /// </summary>
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        private Thread _connectionThread;
        private VpnGateway _currentGateway;
        private string _currentHost;
        private string _currentIp;
        /// <summary>
        /// IntPtr.Zero means no open tunnel; SendTo checks it before writing, and RunPacketLoop
        /// compares it with its captured value to notice that CloseTunnel ran.
        /// </summary>
        private IntPtr _tunnelCtx = IntPtr.Zero;
        /// <summary>
        /// Set by the RULES message and cleared by CloseTunnel; WritePacket drops outgoing traffic
        /// while it is false.
        /// </summary>
        private bool _tunnelRulesReady;
        private int _protocolVersion;
        private bool _keepConnecting;
        /// <summary>
        /// Bumped by each RunConnection; a thread whose captured run number no longer matches stops
        /// reconnecting.
        /// </summary>
        private int _connectionRun;
        private IVpnDevice _vpn;

        /// <summary>
        /// Reassembly buffer: 4 header bytes, 1 compression byte, then _fragmentTotalLength data
        /// bytes; null when no fragmented message is pending.
        /// </summary>
        private byte[] _fragmentPacket;
        /// <summary>
        /// Data bytes copied so far; 0 marks that the next fragment must be the first of a message.
        /// </summary>
        private uint _fragmentPacketPos;
        private uint _fragmentTotalLength;
        private byte _fragmentSubtype;
        private byte _fragmentCompression;
        /// <summary>
        /// Latest tokens taken from outgoing login or update-tokens calls; Connect resends them
        /// once after each successful connect.
        /// </summary>
        private string _entitlementToken;
        private string _claimsToken;
        private string _untrustedClaimsToken;
        private int _tokenVersion;

        [DataMember] public string Name { get; }
        [DataMember(EmitDefaultValue = false)] public string Ip4 { get; }
        [DataMember(EmitDefaultValue = false)] public string Ip6 { get; }
        [DataMember] public List<string> Routes { get; }
        [DataMember] public List<VpnGateway> Gateways { get; }
        [DataMember] public List<string> ExcludedRoutes { get; }
        [DataMember] public SpaConfigWithMode SpaConfigWithMode { get; }
        [DataMember] public bool EntitlementBasedRouting { get; }

        /// <summary>
        /// Routes learned from ROUTES messages; UpdateDynamicRoutes replaces the whole list rather
        /// than editing it.
        /// </summary>
        public List<string> DynamicRoutes { get; private set; } = new List<string>();

        [JsonConstructor]
        public VpnSite(string name, string ip4, string ip6, List<string> routes, List<VpnGateway> gateways,
            List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode, bool entitlementBasedRouting)
        {
            Name = name;
            Ip4 = ip4;
            Ip6 = ip6;
            Routes = routes;
            Gateways = gateways;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
            EntitlementBasedRouting = entitlementBasedRouting;
        }

        public bool HasIp(bool ipv4)
        {
            return (ipv4 && Ip4 != null) || (!ipv4 && Ip6 != null);
        }

        /// <summary>
        /// Returns an IP literal unchanged, or else one address chosen at random from the DNS
        /// result, so repeated connects can spread over several records. Socket and IO failures,
        /// and aggregates made only of socket failures, are logged and produce "". Any other
        /// exception inside an AggregateException is rethrown by Handle.
        /// </summary>
        private string Lookup(string host)
        {
            if (IPAddress.TryParse(host, out _))
                return host;

            try
            {
                Utility.Url.DNSLookup.Resolve(host, 10, out var result);
                var rnd = new Random();
                return result.AddressList[rnd.Next(0, result.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                LogI("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException ae)
            {
                ae.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        LogI("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }

                    return false;
                });
            }
            catch (IOException e)
            {
                LogI("lookup of " + host + " failed: " + e.Message);
            }

            return "";
        }

        /// <summary>
        /// Only login and update-tokens calls change the cache. A token missing from params keeps
        /// its earlier value, and version changes only when present. A parse failure is logged and
        /// the message is still sent by SendTo.
        /// </summary>
        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic rpcObj = JsonConvert.DeserializeObject(msg);
                var method = (string)rpcObj["method"];
                LogD("UpdateCachedTokens: method: " + method);
                if (method != "login" && method != "update-tokens")
                    return;
                dynamic rpcParams = rpcObj["params"];
                _entitlementToken = (string)rpcParams["entitlementToken"] ?? _entitlementToken;
                _claimsToken = (string)rpcParams["claimsToken"] ?? _claimsToken;
                _untrustedClaimsToken = (string)rpcParams["untrustedClaimsToken"] ?? _untrustedClaimsToken;
                if (rpcParams["version"] != null)
                    _tokenVersion = (int)rpcParams["version"];
                LogD("UpdateCachedTokens: done");
            }
            catch (Exception e)
            {
                LogD("UpdateCachedTokens, got exception: " + e);
            }
        }

        /// <summary>
        /// Sends the cached tokens as a login call with cache set to false, so the call does not
        /// re-cache itself. The cache is then cleared whether or not anything was sent, so tokens
        /// are resent at most once unless SendTo caches new ones.
        /// </summary>
        private void ResendCachedTokens()
        {
            LogD("ResendCachedTokens");
            var tokens = new JObject();
            if (_entitlementToken != null)
                tokens.Add("entitlementToken", _entitlementToken);
            if (_claimsToken != null)
                tokens.Add("claimsToken", _claimsToken);
            if (_untrustedClaimsToken != null)
                tokens.Add("untrustedClaimsToken", _untrustedClaimsToken);
            if (tokens.Count > 0)
            {
                // A version of 0 means none was ever received, so the field is left out.
                if (_tokenVersion > 0) tokens.Add("version", _tokenVersion);
                var jsonObj = new JObject
                {
                    { "jsonrpc", "2.0" },
                    { "method", "login" },
                    { "params", tokens },
                    { "id", 13377331 }
                };
                SendTo(jsonObj.ToString(), false);
            }

            ResetCachedTokens();
        }

        private void ResetCachedTokens()
        {
            _entitlementToken = null;
            _claimsToken = null;
            _untrustedClaimsToken = null;
            _tokenVersion = 0;
        }

        /// <summary>
        /// Eligible gateways are those not marked dead in the last 30 seconds that also share the
        /// lowest AppsUnhealthy count. One is drawn at random in proportion to Weight. For weights
        /// 1 and 3 the total is 4 and randv is 0..3: 0 gives the first gateway (1 &gt; 0) and 1..3
        /// give the second. Zero-weight gateways are never drawn.
        /// </summary>
        private VpnGateway PickGateway()
        {
            var lowestUnhealthyCount = Gateways.Min((gw) => gw.AppsUnhealthy);

            // First try to pick a random one based on the gateway weights
            var totalWeight = 0;
            // A DeadAt of DateTime.MinValue gives a huge elapsed time, so gateways that were never
            // marked dead always pass the 30-second test.
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30 || gw.AppsUnhealthy > lowestUnhealthyCount)
                    continue;

                totalWeight += gw.Weight;
            }

            if (totalWeight > 0)
            {
                var randv = new Random().Next(0, totalWeight);
                totalWeight = 0;
                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30 ||
                        gw.AppsUnhealthy > lowestUnhealthyCount)
                        continue;

                    totalWeight += gw.Weight;
                    if (totalWeight > randv)
                        return gw;
                }
            }

            // If that does not work, pick the one that has been dead the shortest time
            VpnGateway res = null;

            // Fallback when no gateway is eligible or all weights are 0. With no unhealthy apps it
            // keeps the gateway with the smallest DeadAt; otherwise it keeps the one with the
            // fewest unhealthy apps. Ties go to the earlier list entry because only a strictly
            // better gateway replaces the current choice.
            if (lowestUnhealthyCount == 0)
            {
                res = Gateways.Aggregate(res, (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best,
                    best => best);
            }
            else
            {
                res = Gateways.Aggregate(res,
                    (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
            }

            return res;
        }

        /// <summary>
        /// Health counters and DeadAt are reset before the attempt so stale reports do not carry
        /// into the new session. Either failure sets DeadAt to now, which makes PickGateway skip
        /// this gateway for 30 seconds, and reports the site Down.
        /// </summary>
        private bool Connect(string p12, string ca, IVpnDevice vpn)
        {
            _vpn = vpn;

            _currentGateway = PickGateway();
            _currentGateway.AppsTotal = 0;
            _currentGateway.AppsUnhealthy = 0;
            _currentGateway.AppsHealthTime = DateTime.MinValue;
            _currentGateway.DeadAt = DateTime.MinValue;
            _currentIp = Lookup(_currentGateway.Hostname);
            if (_currentIp == "")
            {
                _currentGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.ERR_CONNECT_GENERIC_ERROR);
                return false;
            }

            // The hostname is passed to the shim only when the address came from a DNS name; for
            // an IP literal it is "".
            _currentHost = _currentIp != _currentGateway.Hostname ? _currentGateway.Hostname : "";
            LogI($"Connecting to {_currentHost}:{_currentGateway.Port} ({_currentIp}) with {_currentGateway.Protocol.ToUpper()}.");
            // The "dtls" protocol string selects DTLS. With no SPA config the null-conditional
            // operators pass null for its mode, name and key.
            _tunnelCtx = OpenSslWrapper.shim_connect(_currentHost, _currentIp, _currentGateway.Port, 30, true,
                _currentGateway.Protocol.Equals("dtls"), p12, ca,
                SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, Utility.Version.ApplicationVersion.Current().Version,
                out var sslError);
            if (_tunnelCtx == IntPtr.Zero)
            {
                _currentGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, sslError.error_code);
                LogI("Connection to " + _currentHost + " failed: " + sslError.error_text + ".");
                return false;
            }
            // The negotiated version is stored so every later status report, including READY,
            // carries it.
            _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);
            ResendCachedTokens();

            _vpn.SetSiteStatus(Name, _currentGateway.Id, _currentHost, _currentIp, VpnSiteStatus.Connected,
                SslErrorCode.NO_ERROR, _protocolVersion);
            return true;
        }

        /// <summary>
        /// A running connection is stopped first: Logout ends both loops and clears the token
        /// cache, and CloseTunnel zeroes the context the old packet loop watches. Incrementing
        /// _connectionRun then stops the old thread from reconnecting, even though the new thread
        /// sets _keepConnecting back to true.
        /// </summary>
        public void RunConnection(string p12, string ca, IVpnDevice vpn)
        {
            if (_connectionThread != null)
            {
                Logout();
                CloseTunnel();
            }

            var run = ++_connectionRun;
            _connectionThread = new Thread(() => { RunConnectionThread(p12, ca, vpn, run); });
            _connectionThread.Start();
        }

        /// <summary>
        /// Reconnects until Logout or a newer run. startTime covers both the connect and the whole
        /// packet loop, so a session that lasted 30 seconds or more is followed by a 3-second wait.
        /// A quick failure waits 10 seconds.
        /// </summary>
        private void RunConnectionThread(string p12, string ca, IVpnDevice vpn, int run)
        {
            _keepConnecting = true;
            while (_keepConnecting && run == _connectionRun)
            {
                LogD("Connect...");

                var startTime = DateTime.Now;
                if (Connect(p12, ca, vpn))
                    RunPacketLoop();

                if (_keepConnecting)
                {
                    // If it took more than 30 seconds to connect, retry pretty soon
                    if (DateTime.Now.Subtract(startTime).TotalSeconds >= 30)
                        Thread.Sleep(3000);
                    else
                        Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// Only clears flags and tokens; the tunnel stays open until the packet loop notices the
        /// flag on its next iteration and closes it.
        /// </summary>
        public void Logout()
        {
            LogI("Logout");
            _keepConnecting = false;

            ResetCachedTokens();
        }

        private void LogI(string msg)
        {
            Log.Info(Name.CreateCallerLog(msg ?? ""));
        }

        private void LogD(string msg)
        {
            Log.Debug(Name.CreateCallerLog(msg ?? ""));
        }

        private static bool IsIpV4Routable(byte[] addr)
        {
            return addr[0] != 0 && addr[0] != 127 &&
                   (addr[0] != 255 || addr[1] != 255 || addr[2] != 255 || addr[3] != 255) &&
                   (addr[0] & 0xF0) != 0xe0 &&
                   (addr[0] != 169 || addr[1] != 254);
        }

        /// <summary>
        /// Rejects multicast ff00::/8, link-local fe80::/10, documentation 2001:db8::/32, 6to4
        /// 2002::/16, the unspecified address :: and loopback ::1. Because &amp;&amp; binds tighter
        /// than ||, the first test reads as "first byte 255, or fe80::/10".
        /// </summary>
        private static bool IsIpv6Routable(byte[] addr)
        {
            if (addr[0] == 255 || addr[0] == 0xfe && ((addr[1] & 0xc0) == 0x80))
                return false;
            if (addr[0] == 0x20 && ((addr[1] == 0x1 && addr[2] == 0xd && addr[3] == 0xb8) || addr[1] == 0x2))
                return false;

            // i ends as the count of leading zero bytes: 16 means ::, and 15 with a final byte of
            // 1 means ::1.
            int i;
            for (i = 0; i < 16; ++i)
            {
                if (addr[i] != 0)
                    break;
            }

            if (i == 16 || (i == 15 && addr[15] == 1))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns false only when an app-health report shows a better gateway, which makes
        /// RunPacketLoop drop this tunnel. Malformed or unknown messages still return true. When
        /// checkHeader is false the payload length is taken from len; this is how reassembled
        /// fragments, whose length bytes are zero, are handled.
        /// </summary>
        private bool HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
                return true;

            int dataLen;
            if (checkHeader)
            {
                dataLen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + dataLen != len)
                    return true;
            }
            else
                dataLen = len - CTRL_MSG_HDR_SIZE;

            var subType = packet[1];
            switch (subType)
            {
                case VpnSubTypeReady:
                    LogD("READY");
                    _vpn.SetSiteStatus(Name, _currentGateway.Id, _currentHost, _currentIp, VpnSiteStatus.Up, SslErrorCode.NO_ERROR,
                        _protocolVersion);
                    break;
                case VpnSubTypePing:
                    LogD("PING");
                    // The ping is answered by rewriting the subtype in place and writing the same
                    // bytes back.
                    packet[1] = VpnSubTypePong;
                    OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                    LogD("sent PONG back");
                    break;
                case VpnSubTypePong:
                    LogD("PONG");
                    break;
                case VpnSubTypeRulesInPlace:
                    LogD("RULES");
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }

                    break;
                case VpnSubTypeJsonRpc:
                {
                    LogD("JSONRPC");
                    // The payload needs the compression byte plus at least one byte of JSON.
                    if (dataLen < 2)
                    {
                        LogI($"Bad JSONRPC message, dataLen={dataLen}");
                        break;
                    }

                    var compression = packet[4];
                    LogD("Compression: " + compression);
                    var srcPacket = packet;
                    var srcPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // From here dataLen counts only the JSON bytes, without the compression byte.
                    dataLen--;
                    if (compression != Uncompressed)
                    {
                        if (compression == ZlibCompression)
                        {
                            LogD("got compressed sendTo");
                            // The output buffer is 64 times the compressed size; a negative result
                            // from shim_unpack is treated as failure and the message is dropped.
                            var newPacket = new byte[dataLen * 64];
                            dataLen = OpenSslWrapper.shim_unpack(compression, srcPacket, srcPos, dataLen, newPacket,
                                newPacket.Length);
                            if (dataLen < 0)
                            {
                                LogI("Failed to unpack sendTo");
                                break;
                            }

                            srcPacket = newPacket;
                            srcPos = 0;
                        }
                        else
                        {
                            LogI("Unsupported compression type");
                            break;
                        }
                    }

                    _vpn.SendTo(Name, Encoding.UTF8.GetString(srcPacket, srcPos, dataLen));

                    break;
                }
                case VpnSubTypeRoutes:
                {
                    LogD("ROUTES");
                    // ROUTES messages are ignored unless the site uses entitlement-based routing.
                    if (EntitlementBasedRouting)
                    {
                        // An empty payload counts as an uncompressed empty list, which removes
                        // every dynamic route.
                        var compression = dataLen > 0 ? packet[4] : Uncompressed;
                        LogD("Compression: " + compression);
                        var srcPacket = packet;
                        var srcPos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        var srcLen = dataLen > 0 ? dataLen - 1 : 0;
                        if (compression != Uncompressed)
                        {
                            if (compression == ZlibCompression)
                            {
                                LogD("got compressed routes");
                                var newPacket = new byte[srcLen * 64];
                                srcLen = OpenSslWrapper.shim_unpack(compression, srcPacket, srcPos, srcLen, newPacket,
                                    newPacket.Length);
                                if (srcLen < 0)
                                {
                                    LogI("Failed to unpack routes");
                                    break;
                                }

                                srcPacket = newPacket;
                                srcPos = 0;
                            }
                            else
                            {
                                LogI("Unsupported compression type");
                                break;
                            }
                        }

                        var newRoutes = new List<string>();

                        for (var pos = srcPos; pos < (srcLen + srcPos); /* Se below */)
                        {
                            if (pos + 2 > (srcLen + srcPos))
                            {
                                LogI($"Short route data in ROUTES message, {pos}/{(srcLen + srcPos)}");
                                break;
                            }

                            byte af = srcPacket[pos];
                            int prefixLen = srcPacket[pos + 1];
                            pos += 2;
                            string newRoute = null;
                            if (af == IpRouteInet4 && prefixLen < 33)
                            {
                                if (pos + 4 > (srcLen + srcPos))
                                {
                                    LogI(
                                        $"Short IPv4 route data in ROUTES message, {pos}/{(srcLen + srcPos)}");
                                    break;
                                }

                                var addr = new byte[4];
                                Array.Copy(srcPacket, pos, addr, 0, 4);
                                // Entries with prefix length 0, a non-routable address, or a
                                // family the site has no address for are consumed but not added.
                                if (Ip4 != null && prefixLen > 0 && IsIpV4Routable(addr))
                                    newRoute = new IPAddress(addr).ToString() + "/" + prefixLen.ToString();
                                pos += 4;
                            }
                            else if (af == IpRouteInet6 && prefixLen < 129)
                            {
                                if (pos + 16 > (srcLen + srcPos))
                                {
                                    LogI(
                                        $"Short IPv6 route data in ROUTES message, {pos}/{(srcLen + srcPos)}");
                                    break;
                                }

                                var addr = new byte[16];
                                Array.Copy(srcPacket, pos, addr, 0, 16);
                                if (Ip6 != null && prefixLen > 0 && IsIpv6Routable(addr))
                                    newRoute = new IPAddress(addr).ToString() + "/" + prefixLen.ToString();
                                pos += 16;
                            }
                            else
                            {
                                LogI("Got illegal address family");
                                break;
                            }

                            if (newRoute != null)
                            {
                                if (!newRoutes.Exists(x => x.Equals(newRoute)))
                                {
                                    newRoutes.Add(newRoute);
                                    LogD("Got dynamic route: " + newRoute);
                                }
                            }
                        }

                        LogI($"Got {newRoutes.Count} dynamic routes");
                        // The device is restarted only when UpdateDynamicRoutes reports a change.
                        if (UpdateDynamicRoutes(newRoutes))
                            _vpn.Restart();
                    }

                    break;
                }
                case VpnSubTypeFragment:
                {
                    // The payload must hold the 6-byte fragment header and at least one data byte.
                    // Any error drops the partly built message.
                    if (dataLen <= CTRL_FRAGMENT_HDR_SIZE /* no data */)
                    {
                        LogI($"Too short fragment");
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        return true;
                    }

                    var restLength = GetUInt32(packet, 6);
                    var thisDataLen = (uint) (dataLen - CTRL_FRAGMENT_HDR_SIZE);
                    // The first fragment fixes the subtype and compression and sets the total to
                    // rest plus this fragment's data.
                    if (_fragmentPacketPos == 0)
                    {
                        _fragmentSubtype = packet[CTRL_MSG_HDR_SIZE + 0];
                        _fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                        _fragmentTotalLength = restLength + thisDataLen;
                        _fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + 1 /*compression*/ + _fragmentTotalLength];
                    }
                    else
                    {
                        // Later fragments must match the expected count. For example, with a total
                        // of 100000 and 65529 bytes already copied, rest plus this fragment must
                        // equal 34471.
                        if (packet[CTRL_MSG_HDR_SIZE + 0] != _fragmentSubtype ||
                            packet[CTRL_MSG_HDR_SIZE + 1] != _fragmentCompression ||
                            _fragmentTotalLength - _fragmentPacketPos != restLength + thisDataLen)
                        {
                            LogI("Out of order fragment");
                            _fragmentPacketPos = 0;
                            _fragmentPacket = null;
                            return true;
                        }
                    }

                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, _fragmentPacket,
                        CTRL_MSG_HDR_SIZE + 1 /*compression*/ + _fragmentPacketPos, thisDataLen);
                    _fragmentPacketPos += thisDataLen;
                    if (_fragmentPacketPos == _fragmentTotalLength)
                    {
                        // A control header is rebuilt in front of the data with zero length bytes.
                        // The real length is passed explicitly, and checkHeader stays false so
                        // those zeros are not checked.
                        _fragmentPacket[0] = VpnTypeCtrl;
                        _fragmentPacket[1] = _fragmentSubtype;
                        _fragmentPacket[2] = _fragmentPacket[3] = 0;
                        _fragmentPacket[4] = _fragmentCompression;
                        HandleControlPacket(_fragmentPacket, CTRL_MSG_HDR_SIZE + 1 + (int) _fragmentTotalLength);
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                    }

                    break;
                }
                case VpnSubTypeAppHealth:
                {
                    // App health is only tracked when there are other gateways to switch to.
                    if (Gateways.Count > 1)
                    {
                        // 9 bytes are the compression byte followed by two big-endian 32-bit
                        // counters: total apps, then unhealthy apps.
                        if (dataLen == 9)
                        {
                            _currentGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE);
                            _currentGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + 4);
                            _currentGateway.AppsHealthTime = DateTime.Now;
                            LogI(
                                $"'{_currentGateway.Id}' Got AppHealth {_currentGateway.AppsUnhealthy}/{_currentGateway.AppsTotal}");
                            // A false result ends the packet loop. The tunnel is then closed, and
                            // the reconnect thread runs PickGateway again.
                            if (!CheckAppHealth())
                                return false;
                        }
                        else
                        {
                            LogI($"Bad AppHealth message");
                        }
                    }

                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// First forgets health reports older than 600 seconds so old counts stop affecting the
        /// choice. It then returns false if any gateway that has not been marked dead in the last
        /// 120 seconds reports fewer unhealthy apps than the current one. The current gateway can
        /// never beat itself.
        /// </summary>
        private bool CheckAppHealth()
        {
            var now = DateTime.Now;
            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                {
                    LogD($"'{gw.Id}' Reset AppHealth");
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach (var gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentGateway.AppsUnhealthy)
                {
                    LogI("Unhealthy gateway detected");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads 4 bytes big-endian: 00 01 00 02 gives 65538.
        /// </summary>
        private static uint GetUInt32(byte[] x, int pos)
        {
            return ((uint) x[pos] << 24) + ((uint) x[pos + 1] << 16) + ((uint) x[pos + 2] << 8) + x[pos + 3];
        }

        private bool UpdateDynamicRoutes(List<string> routes)
        {
            foreach (var route in DynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    LogI("Route '" + route + "' was removed, might need restart");
                    DynamicRoutes = routes;
                    return true;
                }
            }

            foreach (var route in routes)
            {
                if (!DynamicRoutes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    LogI("Route '" + route + "' was added, might need restart");
                    DynamicRoutes = routes;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The loop runs while _tunnelCtx still equals the captured context. It stops on Logout, a
        /// read error, a control message returning false, a failed device write, or CloseTunnel
        /// from another call.
        /// </summary>
        private void RunPacketLoop()
        {
            var packet = new byte[MAX_PACKET_SIZE];
            LogD("RunPacketLoop");
            var ctx = _tunnelCtx;
            while (ctx == _tunnelCtx)
            {
                if (!_keepConnecting)
                    break;
                var res = OpenSslWrapper.shim_read_packet(_tunnelCtx, packet, packet.Length, 1);
                // Read timeouts are also used to run the health check, so old reports expire and a
                // gateway switch can happen with no traffic.
                if (res == -2) // Retry, timeout
                {
                    if (!CheckAppHealth())
                        break;
                    continue;
                }

                if (res < 0)
                {
                    LogD("Read, failed");
                    break;
                }

                if (packet[0] == VpnTypeCtrl)
                {
                    if (!HandleControlPacket(packet, res)) // Logout
                        break;
                    continue;
                }

                if (!_vpn.WritePacket(packet, res))
                {
                    LogD("WritePacket failed");
                    break;
                }
            }

            // The tunnel is closed only if it is still this loop's, so a context already replaced
            // or zeroed by CloseTunnel is not closed a second time here.
            if (ctx == _tunnelCtx)
                CloseTunnel();
        }

        /// <summary>
        /// Zeroes the shared context and thread reference before disconnecting, so loops and
        /// senders stop using the handle. Passing false skips the Down status report.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            LogD("CloseTunnel");
            var ctx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;
            _connectionThread = null;
            if (sendStatus)
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, SslErrorCode.NO_ERROR);
            _tunnelRulesReady = false;
            OpenSslWrapper.shim_disconnect(ctx);
            LogI("Disconnected");
        }

        /// <summary>
        /// Outgoing traffic is dropped without notice until the gateway sends RULES.
        /// </summary>
        public void WritePacket(byte[] pkt, int len)
        {
            if (_tunnelRulesReady)
                OpenSslWrapper.shim_write(_tunnelCtx, pkt, len, 0);
        }

        /// <summary>
        /// Compares only configuration, with list contents compared element by element. Tunnel
        /// state and DynamicRoutes do not affect equality.
        /// </summary>
        private bool Equals(VpnSite other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Ip4, other.Ip4) && string.Equals(Ip6, other.Ip6) &&
                   Routes.ContentEquals(other.Routes) && Gateways.ContentEquals(other.Gateways) &&
                   ExcludedRoutes.ContentEquals(other.ExcludedRoutes) && Equals(SpaConfigWithMode, other.SpaConfigWithMode) &&
                   EntitlementBasedRouting == other.EntitlementBasedRouting;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((VpnSite)obj);
        }

        /// <summary>
        /// Uses only list counts rather than their contents, and leaves out ExcludedRoutes. Equal
        /// sites therefore still hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Ip4 != null ? Ip4.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Ip6 != null ? Ip6.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Routes != null ? Routes.Count : 0);
                hashCode = (hashCode * 397) ^ (Gateways != null ? Gateways.Count : 0);
                hashCode = (hashCode * 397) ^ (SpaConfigWithMode != null ? SpaConfigWithMode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ EntitlementBasedRouting.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Outgoing JSON-RPC runs through the token cache unless cache is false, as in
        /// ResendCachedTokens. Messages over 100 bytes are compressed into the same buffer after
        /// the header, with the uncompressed size as the limit. The compressed form is kept only
        /// when shim_pack returns a positive size.
        /// </summary>
        public bool SendTo(string msg, bool cache = true)
        {
            if (cache)
                UpdateCachedTokens(msg);
            var innerData = Encoding.UTF8.GetBytes(msg);
            var innerLen = innerData.Length;

            var packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + innerLen];
            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;
            Buffer.BlockCopy(innerData, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, innerLen);

            if (innerLen > 100)
            {
                var compressedSize = OpenSslWrapper.shim_pack(ZlibCompression, innerData, innerLen, packet,
                    CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, innerLen);
                if (compressedSize > 0)
                {
                    innerLen = compressedSize;
                    packet[4] = ZlibCompression;
                }
            }

            // From here innerLen counts the compression byte as well, matching the header's length
            // field.
            innerLen++; // compression header need to be counted as part of data
            if (innerLen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentGateway.Protocol.Equals("dtls"))
            {
                LogI($"Packet size too large for DTLS: {innerLen + CTRL_MSG_HDR_SIZE}");
                return false;
            }

            // Payloads over 65535 bytes are split. The fragments carry the body without its
            // compression byte; the compression value travels in fragment header byte 5. For
            // example, 100000 body bytes go out as 65529 data bytes with rest 34471 and length
            // field 65535, then 34471 data bytes with rest 0.
            if (innerLen > 0xffff)
            {
                var success = true;
                var i = 0;
                innerLen--; // We remove the extra byte we added to the length here
                var fragmentBuf = new byte[MAX_PACKET_SIZE];
                while (i < innerLen)
                {
                    fragmentBuf[0] = VpnTypeCtrl;
                    fragmentBuf[1] = VpnSubTypeFragment;

                    // The size of the fragment including the 6 fragment header bytes but excluding the 4 message header bytes.
                    var fragmentLength = innerLen - i;
                    if (fragmentLength > MAX_FRAGMENT_DATA_LEN)
                        fragmentLength = MAX_FRAGMENT_DATA_LEN;
                    fragmentBuf[2] = (byte) ((fragmentLength + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragmentBuf[3] = (byte) ((fragmentLength + CTRL_FRAGMENT_HDR_SIZE) % 256);

                    // The remaining size of the packet excluding this fragment
                    fragmentBuf[4] = VpnSubTypeJsonRpc;
                    fragmentBuf[5] = packet[4]; // the compression of the whole message
                    var restSize = innerLen - i - fragmentLength;
                    fragmentBuf[6] = (byte) ((restSize >> 24) & 0xFF);
                    fragmentBuf[7] = (byte) ((restSize >> 16) & 0xFF);
                    fragmentBuf[8] = (byte) ((restSize >> 8) & 0xFF);
                    fragmentBuf[9] = (byte) (restSize & 0xFF);
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + i, fragmentBuf,
                        CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentLength);

                    // With no open tunnel the write is treated as failed.
                    var res = _tunnelCtx == IntPtr.Zero
                        ? -1
                        : OpenSslWrapper.shim_write(_tunnelCtx, fragmentBuf,
                            CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentLength, 0);

                    // Sending stops at the first fragment that shim_write does not report as
                    // written in full.
                    if (res != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragmentLength)
                    {
                        success = false;
                        break;
                    }

                    i += fragmentLength;
                }

                return success;
            }

            // Big-endian length: 300 becomes 0x01, 0x2C.
            packet[2] = (byte) (innerLen / 256);
            packet[3] = (byte) (innerLen % 256);
            // True only when the tunnel exists and shim_write reports the whole packet written.
            return (_tunnelCtx == IntPtr.Zero
                       ? -1
                       : OpenSslWrapper.shim_write(_tunnelCtx, packet, CTRL_MSG_HDR_SIZE + innerLen, 0)) ==
                   CTRL_MSG_HDR_SIZE + innerLen;
        }
    }
}
