// Stand-in for the maker's server framework AppServerBase.HttpServer, which no registry serves:
// the attributes and base class that 001_SNMPAgent's modules use, and the host that serves them.
// CheckLicense stands in for the maker's licence check, which cannot be had here: it always
// refuses, so only a module that overrides it (AuthorizeModule) answers.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace AppServerBase.HttpServer
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServerModuleAttribute : Attribute
    {
        public ServerModuleAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerMethodAttribute : Attribute
    {
        public ServerMethodAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class JSONParamAttribute : Attribute
    {
        public JSONParamAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class JSONArrayParamAttribute : JSONParamAttribute
    {
        public JSONArrayParamAttribute(string name) : base(name) { }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotRequiredAttribute : Attribute { }

    public abstract class HttpServerModule
    {
        public HttpListenerContext Context { get; set; }

        protected virtual bool CheckLicense() => false;

        internal bool LicenseValid() => CheckLicense();
    }

    public static class ClientMsg
    {
        public static JObject GetOKMessage() => new JObject { ["SymbCode"] = "OK" };

        public static JObject GetErrorMsgJson(string message, string code) =>
            new JObject { ["SymbCode"] = code, ["Message"] = message };
    }

    public class ServerException : Exception
    {
        public ServerException(JObject json) : base(json["Message"]?.ToString()) => Json = json;
        public JObject Json { get; }
    }

    /// <summary>
    /// Serves POST /{module}/{method} with a JSON body: a new instance of the [ServerModule] class
    /// of that name, the [ServerMethod] of that name, parameters bound by their attribute names.
    /// </summary>
    public static class AppServer
    {
        public static HttpListener Start(int port, Assembly modules)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            Utils.ServerLog.Log("HTTP server listens on port " + port);
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context, modules));
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, Assembly modules)
        {
            JObject answer;
            try
            {
                answer = Call(context, modules);
            }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException ? e.InnerException : e;
                answer = inner is ServerException se ? se.Json : ClientMsg.GetErrorMsgJson(inner.Message, "ERROR");
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private static JObject Call(HttpListenerContext context, Assembly modules)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            var type = path.Length == 2 && context.Request.HttpMethod == "POST"
                ? modules.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ServerModuleAttribute>()?.Name == path[0])
                : null;
            var method = type?.GetMethods().FirstOrDefault(m => m.GetCustomAttribute<ServerMethodAttribute>()?.Name == path[1]);
            if (method == null)
                throw new ServerException(ClientMsg.GetErrorMsgJson("Unknown method " + context.Request.Url.AbsolutePath, "UNKNOWN_METHOD"));

            var module = (HttpServerModule)Activator.CreateInstance(type, true);
            module.Context = context;
            if (!module.LicenseValid())
                throw new ServerException(ClientMsg.GetErrorMsgJson("No valid licence", "LICENSE_ERROR"));

            var text = new StreamReader(context.Request.InputStream).ReadToEnd();
            var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            var arguments = method.GetParameters().Select(p =>
            {
                var name = p.GetCustomAttribute<JSONParamAttribute>()?.Name ?? p.Name;
                var value = body[name];
                if (value == null || value.Type == JTokenType.Null)
                {
                    if (p.GetCustomAttribute<NotRequiredAttribute>() == null)
                        throw new ServerException(ClientMsg.GetErrorMsgJson("Missing parameter " + name, "MISSING_PARAMETER"));
                    return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                }
                return value.ToObject(p.ParameterType);
            }).ToArray();
            return (JObject)method.Invoke(module, arguments);
        }
    }
}
