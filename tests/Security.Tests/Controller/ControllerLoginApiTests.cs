using System;
using System.IO;
using System.Linq;
using Hosts;
using Shared.Client;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Xunit;

namespace Security.Tests.Controller
{
    /// <summary>The controller stand-in, started once for the tests of this class.</summary>
    public sealed class ControllerFixture : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no dashes, so each fixture gets its own
        /// folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "security-controller-" + Guid.NewGuid().ToString("N"));

        public StandIns Hosts { get; }

        public ControllerFixture()
        {
            // The path climbs five levels from the test output folder to reach
            // stubs/Hosts/hosts.json, so it depends on the build output layout.
            var config = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Hosts", "hosts.json");
            Hosts = StandIns.Start(config, Path.Combine(Folder, "state"), true);
        }

        public void Dispose()
        {
            Hosts.Dispose();
            // The folder is deleted recursively only after the hosts are disposed.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// ControllerLoginApi and ControllerApi joined as LogicFactory joins them, over a secure storage of their own,
    /// against the controller stand-in.
    /// </summary>
    public class ControllerLoginApiTests : IClassFixture<ControllerFixture>
    {
        private readonly ControllerFixture _fixture;
        private readonly FileSecureStorage _storage;
        private readonly TokenProvider _tokenProvider = new TokenProvider();
        private readonly CertificateProvider _certificateProvider;
        private readonly ControllerLoginApi _loginApi;

        public ControllerLoginApiTests(ControllerFixture fixture)
        {
            _fixture = fixture;
            // A fresh subfolder per test instance means storage never starts with another test's
            // data.
            var folder = Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N"));
            var settings = new FileSettingsManager(folder);
            _storage = new FileSecureStorage(folder);
            var appConfig = new AppConfiguration(settings, _storage);
            var timeouts = settings.TimeoutSettings;
            var untrustedClaimsHandler = new UntrustedClaimsHandler(new ActionCenter(new OpenUrlShortcutHandler(), ClientType.Full),
                appConfig, timeouts.RunScriptTimeout, timeouts.DeviceClaimsUpdateInterval, ClientType.Full);
            _certificateProvider = new CertificateProvider(_storage, _tokenProvider);
            var deviceInfo = appConfig.SystemInformationProvider.DeviceInfo;
            // ControllerApi and ControllerLoginApi share the same storage, token provider and
            // certificate provider, so what one stores the other sees.
            var controllerApi = new ControllerApi(_storage, _certificateProvider, _tokenProvider, untrustedClaimsHandler, deviceInfo,
                timeouts.ConnectionTimeout);
            _loginApi = new ControllerLoginApi(controllerApi, _certificateProvider, _storage, _tokenProvider, deviceInfo);
        }

        [Fact]
        public void AddingAProfileFetchesAndPinsTheCaAndFindsTheProvider()
        {
            var url = ControllerUrlOf("mfa", out var fingerprint);

            var wrong = Assert.Throws<ErrorMessageException>(() =>
                _loginApi.InitializeController(url, new string('0', 64), "mfa", out _, out _));
            Assert.Equal(DisplayMessages.InvalidCertificateError, wrong.Message);

            _loginApi.CleanUp();
            _loginApi.InitializeController(url, fingerprint, "mfa", out var provider, out var caCertificate);
            Assert.Equal(_fixture.Hosts.Ca.DerBase64, caCertificate);
            Assert.Equal(caCertificate, _certificateProvider.CaCertificate);
            Assert.IsType<CredentialProvider>(provider);
            Assert.Equal("Users with MFA", provider.DisplayName);
        }

        [Fact]
        public void CredentialsSignInYieldsClaimsEntitlementsAndAVpnCertificate()
        {
            var loginData = Initialize("local");
            var provider = (CredentialProvider) loginData.IdentityProvider;

            // The wrong password fails with the AuthenticationFailed message, and no claims token
            // is stored.
            provider.Credentials = new Credentials("alice", "wrong");
            var refused = Assert.Throws<ErrorMessageException>(() => _loginApi.Login(loginData, new AuthenticationDisplayMessages()));
            Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, refused.Message);
            Assert.Null(_tokenProvider.ClaimsToken);

            provider.Credentials = new Credentials("alice", "alice-pass");
            _loginApi.Login(loginData, new AuthenticationDisplayMessages());
            var claimsToken = _tokenProvider.ClaimsToken;
            Assert.Equal("alice", claimsToken.Info.Username);
            // Site names are sorted before comparing, so the order the controller sends them in
            // does not matter.
            Assert.Equal(new[] { "lab", "office" }, _tokenProvider.AuthorizationData.SiteEntitlements.Select(site => site.Name).OrderBy(name => name));
            Assert.Equal(2, _tokenProvider.AuthorizationData.Tokens.Count);
            // The storage name is built from the controller URL and the user's distinguished name;
            // the certificate in memory must equal the one saved under it.
            var storageName = ControllerCertificate.CreateCertificateStorageName(loginData.ControllerUrl, claimsToken.Info.DistinguishedName);
            Assert.NotNull(_certificateProvider.VpnCertificate);
            Assert.Equal(_certificateProvider.VpnCertificate, _storage.FetchClientCertificate(storageName));
        }

        [Fact]
        public void OnBoardingUserSignsInWithATotpCodeOnce()
        {
            var loginData = Initialize("mfa");
            ((CredentialProvider) loginData.IdentityProvider).Credentials = new Credentials("bob", "bob-pass");

            // On the "mfa" profile, bob's first sign-in stops with an on-boarding exception that
            // carries his username.
            var onBoarding = Assert.Throws<OnBoardingOtpException>(() => _loginApi.Login(loginData, new AuthenticationDisplayMessages()));
            Assert.Equal("bob", onBoarding.Username);
            // DefaultActionData fills action.Secret from the seed; that secret is then used to
            // compute the TOTP code for the current UTC time.
            var seed = Assert.IsType<SecretOtp>(_loginApi.InitializeOnBoardingOtpSeed());
            var action = new OnBoardingOtpAction();
            seed.DefaultActionData(action);
            loginData.OnBoardingOtpSeed = seed;

            var canceled = false;
            // The canceled flag is passed by reference and starts as false.
            _loginApi.LoginWithOnBoardingOtp(loginData, Totp.Code(action.Secret, DateTime.UtcNow), ref canceled);
            Assert.Equal("bob", _tokenProvider.ClaimsToken.Info.Username);
            Assert.Equal("office", Assert.Single(_tokenProvider.AuthorizationData.SiteEntitlements).Name);

            // The on-boarding cookie it stored lets the next sign-in of this device through without a code.
            _loginApi.Login(loginData, new AuthenticationDisplayMessages());
            Assert.Equal("bob", _tokenProvider.ClaimsToken.Info.Username);
        }

        private ControllerUrl ControllerUrlOf(string providerName, out string fingerprint)
        {
            // Validating the profile URL also yields its configuration, which carries the CA
            // fingerprint and the Spa value used to build the ControllerUrl.
            var uri = UrlFormatter.ValidateControllerUrl(_fixture.Hosts.ProfileUrls[providerName], out var urlConfig);
            fingerprint = urlConfig.CaFingerprint;
            return new ControllerUrl(uri, urlConfig.Spa);
        }

        private LoginData Initialize(string providerName)
        {
            var url = ControllerUrlOf(providerName, out var fingerprint);
            // The CA certificate output is discarded; only the identity provider is needed for
            // signing in.
            _loginApi.InitializeController(url, fingerprint, providerName, out var provider, out _);
            return new LoginData { ControllerUrl = url, IdentityProvider = provider };
        }
    }
}
