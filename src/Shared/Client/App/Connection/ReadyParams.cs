/*
 * Parameters for the Ready request; its single flag is serialized under the name autoLogin.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection
{
    [DataContract]
    public class ReadyParams
    {
        [DataMember(Name = "autoLogin")]
        public bool AutoLogin;

        public ReadyParams()
        {
        }
    }
}
