/*
 * Base for REST request handlers, where each subclass supplies the expected content type, how a
 * body becomes a contract object, and whether paths with no contract type are allowed. Execute
 * checks the content type, derives an operation name from the method and path, asks the service
 * for a contract type, builds the contract, calls the service and wraps the result as JSON.
 */
using Shared.Debug;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    public abstract class ServerExecutor
    {
        /// <summary>
        /// The subclass constructor must set this before Execute runs.
        /// </summary>
        protected IRestServerService Service;

        protected abstract string ContentType { get; }
        protected abstract bool AllowNullContract { get; }

        protected abstract object CreateContract(HttpRequest request, System.Type contractType);
        protected abstract bool IsInvalidContentType(string contentType);

        public HttpResponse Execute(HttpRequest request)
        {
            // Falls back to the subclass's own type when the request sends no Content-Type header.
            var contentType = ContentType;
            if (request?.Headers == null)
            {
                return null;
            }

            if (request.Headers.Exists("Content-Type"))
            {
                contentType = request.Headers.GetString("Content-Type");
            }

            if (IsInvalidContentType(contentType))
            {
                Log.Warn($"Illegal content-type: {contentType}");
                // A rejected content type is answered with 500 and an empty JSON body.
                return CreateJSONResponse(500, "Internal Server Error", string.Empty);
            }

            // POST "/api/login/" gives "post/api/login/", then "post_api_login_", then
            // "post_api_login"; dots also become underscores, and only one trailing underscore is
            // removed.
            var name = MethodConverter.MethodToString(request.Method).ToLower() + request.Path.Uri;
            name = name.Replace('/', '_');
            name = name.Replace('.', '_');
            if (name.EndsWith("_", System.StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - 1);
            }

            object contract = null;

            var contractType = Service.PathToType(request.Path);
            if (contractType == null)
            {
                // When AllowNullContract is true, a path with no contract type still reaches the
                // service, with a null contract.
                if (!AllowNullContract)
                    return new HttpResponse(CreateHeaders("application/text"), new HttpResponseCode(404), "Not Found", "Not Found");
            }
            else
            {
                contract = CreateContract(request, contractType);
            }
            
            var result = Service.Execute(name, contract, request.Headers);
            // A service that builds its own HttpResponse skips the JSON wrapping.
            if (result is HttpResponse response)
            {
                return response;
            }
            var jsonBody = result.ToJson();
            // A null result or an empty string sends no body, and that turns the status below into
            // 204.
            if (result == null || result is string && string.IsNullOrEmpty(result as string))
            {
                jsonBody = null;
            }

            var statusCode = 200;
            if (string.IsNullOrEmpty(jsonBody))
            {
                statusCode = 204;
            }

            return CreateJSONResponse(statusCode, "OK", jsonBody);
        }

        private static HttpResponse CreateJSONResponse(int code, string codeText, string jsonBody)
        {
            return new HttpResponse(CreateHeaders("application/json"), new HttpResponseCode(code), codeText, jsonBody);
        }

        private static HttpHeaderDictionary CreateHeaders(string mimeType)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", mimeType);
            return headers;
        }
    }
}
