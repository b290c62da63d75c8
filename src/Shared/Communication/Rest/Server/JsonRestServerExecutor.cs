/*
 * Executor for JSON REST calls. An empty or missing body gives a null contract, which the executor
 * allows. Any other body is deserialized into the requested contract type. Requests whose content
 * type does not begin with application/json are rejected.
 */
using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    public class JsonRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/json";
        protected override bool AllowNullContract => true;

        public JsonRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        protected override object CreateContract(HttpRequest request, Type contractType)
        {
            return string.IsNullOrEmpty(request.Body) ? null : Serializer.ToObjectFromType(request.Body, contractType);
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            // Prefix test that ignores case, so "Application/JSON; charset=utf-8" passes.
            return !contentType.StartsWith(ContentType, StringComparison.OrdinalIgnoreCase);
        }
    }
}
