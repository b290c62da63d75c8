/*
 * Holds what a FIDO2 wrapper call returns: the result string plus an error code. Helper methods
 * sort that code into the cases a caller acts on.
 */
namespace Shared.FIDO2
{
    public struct FIDO2Error
    {
        public FIDO2ErrorCode error_code { get; set; }
        /// <summary>
        /// Each of these checks is a plain membership test, and no code appears in more than one
        /// list. A code in none of them, such as success or an unlisted error, makes all four
        /// return false.
        /// </summary>
        public bool IsInvalidKey()
        {
            return error_code == FIDO2ErrorCode.FIDO_ERR_INVALID_CREDENTIAL ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_NO_CREDENTIALS ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_NOT_ALLOWED;
        }

        public bool IsPinRequired()
        {
            return error_code == FIDO2ErrorCode.FIDO_ERR_PIN_REQUIRED;
        }

        /// <summary>
        /// Blocked PIN states count as invalid PIN here, so callers cannot tell them apart through
        /// this method.
        /// </summary>
        public bool IsPinInvalid()
        {
            return error_code == FIDO2ErrorCode.PIN_INVALID ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_PIN_INVALID ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_PIN_BLOCKED ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_INVALID ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_BLOCKED;
        }

        /// <summary>
        /// Covers transport failures (TX/RX), a denied operation and timeouts, meaning the same
        /// request may be sent again.
        /// </summary>
        public bool ShouldRetry()
        {
            return error_code == FIDO2ErrorCode.FIDO_ERR_TX ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_RX ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_OPERATION_DENIED ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_USER_ACTION_TIMEOUT ||
                    error_code == FIDO2ErrorCode.FIDO_ERR_ACTION_TIMEOUT;
        }
    }

    public class FIDO2Result
    {
        public string Result { get; }
        public FIDO2Error ErrorCode { get; }

        public FIDO2Result(string result, FIDO2Error errorCode)
        {
            Result = result;
            ErrorCode = errorCode;
        }
    }
}
