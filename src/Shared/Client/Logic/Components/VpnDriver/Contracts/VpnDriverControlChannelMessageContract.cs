/*
 * Body of the control-channel notification sent to the VPN driver: the site it is for and the
 * message as JSON.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    [DataContract]
    public class VpnDriverControlChannelMessageContract
    {
        [DataMember(Name = "site-id")]
        public string SiteId { get; set; }

        [DataMember(Name = "message")]
        public object Message { get; set; }
    }
}
