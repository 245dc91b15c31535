using System;
using System.IO;
using System.Web;

namespace ObnoDex.Tests
{
    // Runs an IHttpHandler on one request in a domain of its own: under Mono, creating an HttpContext switches the
    // configuration of the whole domain to the web configuration, which would hide the tests' App.config
    // (001's ObnoDexActivityAssemblies) from every test that runs after it.
    public class HttpHandlerRun : MarshalByRefObject
    {
        /// <summary>
        /// Only strings cross between the domains: the handler travels by assembly-qualified name
        /// and its output comes back as text, so nothing from the web configuration reaches the
        /// caller's domain.
        /// </summary>
        public static string Run(Type handler, string url, string query, string requestType = "GET")
        {
            AppDomain domain = AppDomain.CreateDomain("http", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                HttpHandlerRun run = (HttpHandlerRun)domain.CreateInstanceAndUnwrap(typeof(HttpHandlerRun).Assembly.FullName, typeof(HttpHandlerRun).FullName);
                return run.Process(handler.AssemblyQualifiedName, url, query, requestType);
            }
            finally
            {
                // Unloading in finally throws away the switched configuration even when the
                // handler throws.
                AppDomain.Unload(domain);
            }
        }

        public string Process(string handlerType, string url, string query, string requestType)
        {
            StringWriter output = new StringWriter();
            HttpRequest request = new HttpRequest("", url, query) { RequestType = requestType };
            ((IHttpHandler)Activator.CreateInstance(Type.GetType(handlerType, true))).ProcessRequest(new HttpContext(request, new HttpResponse(output)));
            return output.ToString();
        }
    }
}
