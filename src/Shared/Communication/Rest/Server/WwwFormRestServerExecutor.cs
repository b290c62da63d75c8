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

        NameValueCollection ParseQueryString(string s)
        {
            var nvc = new NameValueCollection();

            if (s.Contains("?"))
            {
                s = s.Substring(s.IndexOf('?') + 1);
            }

            foreach (string vp in Regex.Split(s, "&"))
            {
                string[] singlePair = Regex.Split(vp, "=");
                if (singlePair.Length == 2)
                {
                    nvc.Add(singlePair[0], singlePair[1]);
                }
                else
                {
                    nvc.Add(singlePair[0], string.Empty);
                }
            }

            return nvc;
        }

        protected override object CreateContract(HttpRequest request, Type contractType)
        {
            var contract = Activator.CreateInstance(contractType);
            var nameValueCollection = ParseQueryString(request.Body);
            foreach (var key in nameValueCollection.AllKeys)
            {
                var p = contractType.GetProperty(key, BindingFlags.Public | BindingFlags.Instance);
                p?.SetValue(contract, nameValueCollection[key], null);
            }
            return contract;
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            return contentType != ContentType;
        }
    }
}
