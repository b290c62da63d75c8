/*
 * Models a parsed HTTP reply and its status. HttpResponse keeps the version, headers, status code,
 * reason text and body. HttpResponseCode decides success and, on failure, picks the exception type
 * that HttpConnection throws. HttpResponseMessage only wraps the reason text that is passed to
 * those exceptions.
 */
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponse
    {
        /// <summary>
        /// Version defaults to HTTP/1.1 when none is given, and the headers are held in a new
        /// dictionary built from the argument.
        /// </summary>
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body, string version = "HTTP/1.1")
        {
            Code = code;
            Headers = new HttpHeaderDictionary(headers);
            CodeText = codeText;
            Body = body;
            Version = version;
        }

        public string Version { get; private set; }
        public HttpHeaderDictionary Headers { get; private set; }
        public HttpResponseCode Code { get; private set; }
        public string CodeText { get; private set; }
        public string Body { get; private set; }

        public override string ToString()
        {
            return $"[HttpResponse: Headers={Headers}, Code={Code}, CodeText={CodeText}, Payload={Body}]";
        }
    }

    public class HttpResponseCode
    {
        public HttpResponseCode(int number)
        {
            Code = number;
        }

        public int Code { get; }

        public bool IsSuccess
        {
            // Only 101 and the 2xx range count: 101 and 204 succeed, while 100, 300 and 303 do
            // not, so a redirect reaches ToException.
            get { return Code == 101 || (Code >= 200 && Code < 300); }
        }

        public override string ToString()
        {
            return $"[HttpResponseCode: Code={Code}, IsSuccess={IsSuccess}]";
        }
 
        /// <summary>
        /// 303 is read as a redirect whose Location header goes into the exception, and each other
        /// listed code has its own exception type. Any unlisted code, such as 400 or 504, falls to
        /// the generic HttpResponseException, which also keeps this code object and the message.
        /// </summary>
        public Exceptions.HttpException ToException(HttpResponseMessage httpResponseMessage, HttpHeaderDictionary headers, string body)
        {
            switch (Code)
            {
                case 303:
                    var location = headers.Get("Location");
                    return new Exceptions.HttpSeeOtherException(httpResponseMessage.Message, body, location);
                case 401:
                    return new Exceptions.HttpUnauthorizedException(httpResponseMessage.Message, body);
                case 402:
                    return new Exceptions.HttpLicenseException(httpResponseMessage.Message, body);
                case 403:
                    return new Exceptions.HttpForbiddenException(httpResponseMessage.Message, body);
                case 404:
                    return new Exceptions.HttpNotFoundException(httpResponseMessage.Message, body);
                case 405:
                    return new Exceptions.HttpNotAllowedException(httpResponseMessage.Message, body);
                case 406:
                    return new Exceptions.HttpNotAcceptableException(httpResponseMessage.Message, body);
                case 409:
                    return new Exceptions.HttpConflictException(httpResponseMessage.Message, body);
                case 412:
                    return new Exceptions.HttpPreconditionFailedException(httpResponseMessage.Message, body);
                case 422:
                    return new Exceptions.HttpUnprocessableEntityException(httpResponseMessage.Message, body);
                case 500:
                    return new Exceptions.HttpInternalServerError(httpResponseMessage.Message, body);
                case 502:
                    return new Exceptions.HttpBadGatewayException(httpResponseMessage.Message, body);
                case 503:
                    return new Exceptions.HttpServiceUnavailableError(httpResponseMessage.Message, body);
                default:
                    return new Exceptions.HttpResponseException(httpResponseMessage.Message, body , this , httpResponseMessage);
            }
        }

        /// <summary>
        /// Only 401 and 422 are treated as invalid input; 400 is not.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == 401 || statusCode == 422;
        }
    }

    public class HttpResponseMessage
    {
        public HttpResponseMessage(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
