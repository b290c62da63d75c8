using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The controller requires the user to on-board with an OTP before signing in.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }
        public string Username { get; set; }
    }
}
