/*
 * Serializable status of one site, with fields mapped to keys by their DataMember names. SiteState
 * has no DataMember, so it is not serialized; it is computed from Status on each read.
 */
using System.Runtime.Serialization;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites.Types
{
    [DataContract]
    public class SiteStatus
    {
        [DataMember(Name = "gw-id")] public string GatewayName { get; set; }

        [DataMember(Name = "host")] public string Host { get; set; }

        [DataMember(Name = "ip")] public string Ip { get; set; }

        [DataMember(Name = "status")] public string Status { get; set; }

        [DataMember(Name = "error")] public string Error { get; set; }
        
        [DataMember(Name = "code")] public int ErrorCode { get; set; }
        
        [DataMember(Name = "protocol-version")] public int ProtocolVersion { get; set; }
  
        
        public SiteState SiteState
        {
            get
            {
                // Matching is exact and case-sensitive. "up" and "connected" map to their own
                // states; anything else, including null or "Up", is Disconnected.
                switch (Status)
                {
                    case "up":
                        return SiteState.Up;
                    case "connected":
                        return SiteState.Connected;
                    default:
                        return SiteState.Disconnected;
                }
            }
        }
        

        public override string ToString()
        {
            return $"GatewayName: {GatewayName}, Host: {Host}, Ip: {Ip}, Status: {Status}, Error: {Error}, ErrorCode: {ErrorCode}, " +
                   $"SiteState: {SiteState}";
        }
    }
}
