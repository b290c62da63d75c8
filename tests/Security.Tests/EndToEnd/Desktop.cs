using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Security.Tests.EndToEnd
{
    /// <summary>
    /// The desktop URL handler the program finds on PATH (ProcessExecution.OpenUrl): the stand-in of stubs/Desktop,
    /// which logs what it is asked to open, or none at all. PATH is the test process's own, so restore it by disposing.
    /// </summary>
    public sealed class Desktop : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can put PATH back.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _folder = Directory.CreateTempSubdirectory("security-desktop-").FullName;

        private Desktop(bool urlHandler)
        {
            // The stub handler appends to this log, read back by Opened.
            Environment.SetEnvironmentVariable("SECURITY_OPENED_LOG", Path.Combine(_folder, "opened.log"));
            // Without a handler, PATH holds only the empty temp folder, so no xdg-open can be
            // found.
            Environment.SetEnvironmentVariable("PATH", urlHandler ? StubFolder() : _folder);
        }

        public static Desktop WithUrlHandler() => new Desktop(true);

        public static Desktop WithoutUrlHandler() => new Desktop(false);

        /// <summary>What the URL handler was asked to open, oldest first.</summary>
        public List<string> Opened
        {
            get
            {
                var log = Path.Combine(_folder, "opened.log");
                // No log file means nothing has been opened yet.
                return File.Exists(log) ? File.ReadAllLines(log).ToList() : new List<string>();
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Directory.Delete(_folder, true);
        }

        private static string StubFolder()
        {
            var folder = AppContext.BaseDirectory;
            // Walks up from the build output until the stub is found and throws at the root if it
            // never is.
            while (!File.Exists(Path.Combine(folder, "stubs", "Desktop", "xdg-open")))
            {
                folder = Path.GetDirectoryName(folder) ?? throw new DirectoryNotFoundException("stubs/Desktop/xdg-open");
            }
            return Path.Combine(folder, "stubs", "Desktop");
        }
    }
}
