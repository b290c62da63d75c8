using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Security.Tests.EndToEnd;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Resources;
using Xunit;

namespace Security.Tests.Platform
{
    /// <summary>
    /// The platform hooks of client update and device scripts (issue 11), on paths the UI jobs do not take.
    /// </summary>
    public class PlatformHookTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "security-platform-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void StartUpdatingReturnsTheHandlersErrorWhenNoHandlerOpensTheInstaller()
        {
            var settings = new FileSettingsManager(_folder);
            var updateLogic = new OpenInstallerVersionUpdateLogic(settings);
            using var server = new HttpListener();
            var url = $"http://127.0.0.1:{TestClient.FreePort()}/";
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(() =>
            {
                var context = server.GetContext();
                context.Response.OutputStream.Write(Encoding.ASCII.GetBytes("not an installer any handler opens"));
                context.Response.Close();
            });

            updateLogic.TriggerVersionUpdate(url + "evsatix-client.pkg");
            TestClient.WaitFor(() => settings.HasPendingVersionUpdate);
            Assert.True(File.Exists(Path.Combine(settings.InstallerDownloadTemporaryPath, "evsatix-client.pkg")));

            // no system handler on the PATH: the downloaded file is neither executable nor opened by xdg-open & co.
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", _folder);
            try
            {
                Assert.False(updateLogic.StartUpdating(out var error));
                Assert.Equal(DisplayMessages.ProcessFailedToStart, error.Message);
                Assert.True(settings.HasPendingVersionUpdate);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SavedDeviceScriptIsExecutableByItsOwnerOnlyAndRuns()
        {
            var settings = new FileSettingsManager(_folder);
            var handler = new ExecutableDeviceScriptHandler(settings);
            var script = new DeviceScriptFileContract { Name = "posture", Filename = "posture.sh", File = Encoding.ASCII.GetBytes("#!/bin/sh\necho compliant\n") };

            handler.SaveScriptsAsync(Task.FromResult(new List<DeviceScriptFileContract> { script })).Wait();

            var file = Path.Combine(settings.ScriptsPath, "posture.sh");
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(file));
            Assert.Equal("compliant", handler.RunDeviceScriptAsync(Task.FromResult(file), "", 10000).Result);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
