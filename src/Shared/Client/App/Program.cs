/*
 * Parses the command line into ProgramOptions and, depending on the mode, builds and runs either
 * the interactive app or the headless service. Both paths wire similar pieces: settings and secure
 * storage in the data folder, an ActionCenter that opens URLs, a LogicFactory, and a local link
 * (the UI port for the app, the configurator port for the service). The built object is disposed
 * when its run call returns. The exit code is 2 for bad arguments and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Service;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;

namespace Shared.Client.App
{
    /// <summary>
    /// Start options: MODE (client, service, proxy, plap or mobile) and the folder and ports it uses.
    /// </summary>
    public class ProgramOptions
    {
        public string Mode { get; set; }
        /// <summary>
        /// By default the data folder is 'security' under the user's local application data.
        /// </summary>
        public string DataFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "security");
        public int UiPort { get; set; } = 27100;
        public int ConfigPort { get; set; } = 27101;
        public int DriverPort { get; set; } = 27102;
        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        public static ProgramOptions Parse(string[] args)
        {
            // After the mode, every option needs a value, so the count after args[0] must be even;
            // this also keeps args[i + 1] in range below. Example: 'client --data' has length 2,
            // and 1 % 2 is 1, so the result is null.
            if (args.Length == 0 || (args.Length - 1) % 2 != 0)
            {
                return null;
            }

            var options = new ProgramOptions { Mode = args[0] };
            for (var i = 1; i < args.Length; i += 2)
            {
                try
                {
                    // An unknown option name fails the whole parse rather than being skipped.
                    switch (args[i])
                    {
                        case "--data": options.DataFolder = args[i + 1]; break;
                        case "--ui-port": options.UiPort = int.Parse(args[i + 1]); break;
                        case "--config-port": options.ConfigPort = int.Parse(args[i + 1]); break;
                        case "--driver-port": options.DriverPort = int.Parse(args[i + 1]); break;
                        // The level name is matched without regard to case; an unknown name throws
                        // ArgumentException, which is caught below.
                        case "--log-level": options.LogLevel = Enum.Parse<LogLevel>(args[i + 1], true); break;
                        default: return null;
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    // A non-numeric port, an out-of-range int or an unknown level gives null,
                    // which Main reports as usage.
                    return null;
                }
            }

            // The mode is checked last and is case-sensitive. Example: 'service --ui-port 9000'
            // passes with UiPort 9000, while 'Service' is refused.
            return new[] { "client", "service", "proxy", "plap", "mobile" }.Contains(options.Mode) ? options : null;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = ProgramOptions.Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine("Usage: client|service|proxy|plap|mobile [--data DIR] [--ui-port N] [--config-port N] [--driver-port N] [--log-level LEVEL]");
                // Exit code 2 signals bad arguments.
                return 2;
            }

            Log.SetLevel(options.LogLevel);
            // plap also goes down the service path; every other valid mode builds the app.
            if (options.Mode == "service" || options.Mode == "plap")
            {
                using var service = CreateService(options);
                service.StartService(true);
            }
            else
            {
                using var app = CreateApp(options);
                app.RunUntilExit();
            }

            return 0;
        }

        /// <summary>
        /// The desktop client (mode client), the Lite client over the local proxy (mode proxy) or the logic a phone app
        /// hosts with its own tunnel driver (mode mobile: the driver link stands in for it), served to the UI.
        /// </summary>
        public static App CreateApp(ProgramOptions options)
        {
            var lite = options.Mode == "proxy";
            var clientType = lite ? ClientType.Lite : ClientType.Full;
            // One settings instance is shared by the configuration, the script handler and the
            // update logic, so all of them see the same in-memory values.
            var settings = new FileSettingsManager(options.DataFolder);
            var appConfig = new AppConfiguration(settings, new FileSecureStorage(options.DataFolder))
            {
                DeviceScriptHandler = new ExecutableDeviceScriptHandler(settings),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };
            var actionCenter = new ActionCenter(new OpenUrlShortcutHandler(), clientType);
            var updateLogic = new OpenInstallerVersionUpdateLogic(settings);
            // proxy uses the proxy VPN driver and never touches the driver port. mobile talks to
            // the driver over TCP and gets a provider handler factory but no update logic. client
            // builds the full factory over the driver port.
            var logicFactory = lite
                ? LogicFactory.Proxy(appConfig, new ProxyVpnDriver(new ProxyVpnDevice(new NullProxyAutoConfig())), actionCenter, updateLogic)
                : options.Mode == "mobile"
                    ? LogicFactory.Mobile(appConfig, new VpnDriver(new VpnDriverCommunication(new TcpTextCommunicationFactory(options.DriverPort))),
                        actionCenter, new ProviderHandlerFactory(actionCenter))
                    : new LogicFactory(appConfig, new TcpTextCommunicationFactory(options.DriverPort), actionCenter, updateLogic, clientType);
            return new App(logicFactory, new LocalServiceListenerFactory(options.UiPort, App.DefaultQuitOnConnectionLost, actionCenter));
        }

        /// <summary>
        /// The headless service (mode service), or the pre-logon sign-in (mode plap: the configurator link stands in for the
        /// logon screen handing over what the user typed), configured over the configurator link.
        /// </summary>
        public static ServiceApp CreateService(ProgramOptions options)
        {
            // Setting HasUserApproval writes settings.json right away, so the service starts
            // approved on every run.
            var settings = new FileSettingsManager(options.DataFolder) { IsService = true, HasUserApproval = true };
            // The same settings and secure storage go to both the logic and
            // FileConfiguratorManager, so what the configurator writes is at once in the in-memory
            // copies the logic reads.
            var secureStorage = new FileSecureStorage(options.DataFolder);
            var appConfig = new AppConfiguration(settings, secureStorage);
            var actionCenter = new ActionCenter(new OpenUrlShortcutHandler(), ClientType.Headless);
            var logicFactory = new LogicFactory(appConfig, new TcpTextCommunicationFactory(options.DriverPort), actionCenter,
                new NullVersionUpdateLogic(), ClientType.Headless);
            // The final argument is true only in plap mode.
            return new ServiceApp(actionCenter, new TcpServerCommunicationFactory(options.ConfigPort),
                new FileConfiguratorManager(settings, secureStorage), appConfig.PlatformTools, logicFactory, options.Mode == "plap");
        }
    }
}
