/*
 * Runs FIDO2 registration and authentication against a USB security key by calling the native
 * wrapper on a thread-pool task. Failures the wrapper reports through its out error value come
 * back inside FIDO2Result for the caller to inspect. Any exception thrown by the call is logged
 * and replaced by an internal-error message.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.FIDO2
{
    public class FIDO2OverUSBCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> RegisterAsync(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
            {
                try
                {
                    FIDO2Error error;
                    // This call blocks until the wrapper returns, which is why it runs inside
                    // StartNew rather than on the caller's thread.
                    string result = FIDO2Wrapper.shim_fido2_register(request, out error);
                    return new FIDO2Result(result, error);
                }
                catch
                {
                    Debug.Log.Error("Error occured when communicating with the security key.");
                    // The original exception is not passed on; callers only see the generic
                    // internal-error message, and the log entry does not include the exception
                    // either.
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }, CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.Default);
        }

        public Task<FIDO2Result> AuthenticateAsync(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
            {
                try
                {
                    FIDO2Error error;
                    // Same pattern as registration: the wrapper's error code travels back in the
                    // result rather than being thrown.
                    string result = FIDO2Wrapper.shim_fido2_authenticate(request, out error);
                    return new FIDO2Result(result, error);
                }
                catch
                {
                    Debug.Log.Error("Error occured when communicating with the security key.");
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }, CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.Default);
        }
    }
}
