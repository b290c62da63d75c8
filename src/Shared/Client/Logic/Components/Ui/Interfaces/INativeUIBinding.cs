/*
 * Native UI hooks: open UI communication, show the menu, update status text, check and launch OTP
 * and scanner intents, show or hide the navigation bar, and send logs.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface INativeUIBinding
    {
        void UICommunicationOpen();

        void ShowMenu();

        void UpdateStatus(string status);

        bool HasOtpApp();
        bool CanLaunchOtpIntent(string intent);
        void LaunchOtpIntent(string intent);

        bool CanLaunchScannerIntent();
        void LaunchScannerIntent();

        void HideNavigationBar();

        void ShowNavigationBar(string heading, bool showBackButton, bool showCloseButton, bool disableBackButton);

        void SendLog();
    }
}
