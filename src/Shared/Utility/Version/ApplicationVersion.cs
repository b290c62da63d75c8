/*
 * Holds an application name and version string and decides which one counts as current. An
 * injected VersionFetcher takes priority. Otherwise the entry assembly's name and informational
 * version are read, with a fixed fallback when there is no entry assembly.
 */
using System.Reflection;
using Shared.Extensions;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        public ApplicationVersion(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        /// Static and settable, so one fetcher applies to every Current call in the process.
        /// </summary>
        public static IAppVersionFetcher VersionFetcher { get; set; }

        public override string ToString()
        {
            return $"{Name} {Version}";
        }

        public static ApplicationVersion Current()
        {
            if (VersionFetcher != null)
            {
                return VersionFetcher.Version();
            }

            var assembly = Assembly.GetEntryAssembly();
            if (assembly is null)
            {
                return new ApplicationVersion("EvsaTix SDP Service", "0.0.0");
            }


            var attr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Version is null when the attribute is missing, and ToString then ends with a
            // trailing space.
            return new ApplicationVersion(assembly.GetName().Name, attr?.InformationalVersion);
        }
    }
}
