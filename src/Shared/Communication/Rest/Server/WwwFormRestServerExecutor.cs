/*
 * Handles URL-encoded form requests by splitting the body into key/value pairs; each key that
 * names a public instance property of the contract type sets that property to the raw string
 * value.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    public class WwwFormRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/x-www-form-urlencoded";
        protected override bool AllowNullContract => false;

        public WwwFormRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        NameValueCollection ParseQueryString(string query)
        {
            var collection = new NameValueCollection();

            // Everything up to and including the first '?' is dropped, so a full query URL can be
            // parsed too.
            if (query.Contains("?"))
            {
                query = query.Substring(query.IndexOf('?') + 1);
            }

            foreach (string pair in Regex.Split(query, "&"))
            {
                string[] parts = Regex.Split(pair, "=");
                // A pair without exactly one '=' keeps its key with an empty value, so "a=b=c" and
                // "flag" both map to "". Values are not URL-decoded.
                if (parts.Length == 2)
                {
                    collection.Add(parts[0], parts[1]);
                }
                else
                {
                    collection.Add(parts[0], string.Empty);
                }
            }

            return collection;
        }

        protected override object CreateContract(HttpRequest request, Type contractType)
        {
            var contract = Activator.CreateInstance(contractType);
            var nameValueCollection = ParseQueryString(request.Body);
            foreach (var key in nameValueCollection.AllKeys)
            {
                var property = contractType.GetProperty(key, BindingFlags.Public | BindingFlags.Instance);
                // Property names must match case-sensitively, and unknown keys are skipped;
                // duplicate keys come back as one comma-joined string.
                property?.SetValue(contract, nameValueCollection[key], null);
            }
            return contract;
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            // This is an exact ordinal match, so "application/x-www-form-urlencoded;
            // charset=utf-8" is rejected.
            return contentType != ContentType;
        }
    }
}
