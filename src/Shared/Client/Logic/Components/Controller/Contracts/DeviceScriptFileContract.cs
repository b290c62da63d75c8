/*
 * Pairs a device script's name and file name with its raw bytes, and wraps a list of such scripts
 * under a data key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class DeviceScriptFileContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "filename")]
        public string Filename { get; set; }
        /// <summary>
        /// The whole script content is held in memory as one byte array.
        /// </summary>
        [DataMember(Name = "file")]
        public byte[] File { get; set; }

        public override string ToString()
        {
            // Leaves the bytes out, so logging a script never prints its content.
            return "Name: " + Name + ", Filename: " + Filename;
        }
    }

    [DataContract]
    public class DeviceScriptFilesContract
    {
        [DataMember(Name = "data")]
        public List<DeviceScriptFileContract> Data { get; set; }

        public override string ToString()
        {
            return "Data: " + Data.ToArrayString();
        }
    }
}
