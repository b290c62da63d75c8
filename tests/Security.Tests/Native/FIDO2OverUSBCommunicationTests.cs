/*
 * Runs FIDO2OverUSBCommunication with SECURITY_FIDO2_PIN set to "4711". A registration that gives
 * no PIN must report a PIN-required error with no result, and an authentication with the PIN
 * "1234" must report an invalid PIN. The finally block clears the variable, because environment
 * variables are process-wide and visible to other tests.
 */
using System;
using System.Threading.Tasks;
using Shared.FIDO2;
using Xunit;

namespace Security.Tests.Native
{
    public class FIDO2OverUSBCommunicationTests
    {
        [Fact]
        public async Task PinAnswersAreMappedToTheResult()
        {
            Environment.SetEnvironmentVariable("SECURITY_FIDO2_PIN", "4711");
            try
            {
                var communication = new FIDO2OverUSBCommunication();

                var withoutPin = await communication.RegisterAsync("{\"challenge\":\"c1\"}");
                Assert.True(withoutPin.ErrorCode.IsPinRequired());
                Assert.Null(withoutPin.Result);

                var wrongPin = await communication.AuthenticateAsync("{\"challenge\":\"c1\",\"pin\":\"1234\"}");
                Assert.True(wrongPin.ErrorCode.IsPinInvalid());
            }
            finally
            {
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_PIN", null);
            }
        }
    }
}
