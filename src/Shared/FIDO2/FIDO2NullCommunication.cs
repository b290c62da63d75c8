/*
 * Stands in for security-key communication on platforms without support: both operations ignore
 * the request and return a task that faults with an unsupported-platform ErrorMessageException.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.FIDO2
{
    public class FIDO2NullCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> RegisterAsync(string request)
        {
            // The exception is thrown inside the task body, so it surfaces when the caller awaits
            // or reads the task, not when RegisterAsync is called.
            return Task<FIDO2Result>.Factory.StartNew(() =>
                throw new ErrorMessageException(DisplayMessages.FIDO2UnsupportedPlatform),
                CancellationToken.None,
                TaskCreationOptions.AttachedToParent,
                TaskScheduler.Default);
        }

        public Task<FIDO2Result> AuthenticateAsync(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
                throw new ErrorMessageException(DisplayMessages.FIDO2UnsupportedPlatform),
                CancellationToken.None,
                TaskCreationOptions.AttachedToParent,
                TaskScheduler.Default);
        }
    }
}
