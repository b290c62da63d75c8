/*
 * Copies the configuration fields of a received ConfigurationContract into a plain value struct
 * that ConfigureParser works from.
 */
using Shared.Client.Tokens;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    public struct ConfiguratorParams
    {
        public string ControllerUrl;
        public string Username;
        public string Password;

        public string AuthenticationCertificatePath;
        public string AuthenticationCertificatePassword;

        public string LocalComputerCertificateName;

        /// <summary>
        /// This is a field-for-field copy, and null contract fields stay null. Each parse step in
        /// ConfigureParser treats null and empty alike as "not given", so leaving a key out of the
        /// request skips that step.
        /// </summary>
        public static ConfiguratorParams ParseFromContract(ConfigurationContract contract, string currentControllerUrl)
        {
            return new ConfiguratorParams
            {
                ControllerUrl = contract.ControllerUrl,
                Password = contract.Password,
                Username = contract.Username,
                AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
                LocalComputerCertificateName = contract.LocalComputerCertificateName
            };
        }
    }
}
