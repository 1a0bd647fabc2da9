// Stand-in for the Nancy web framework and its self host: the members called here, on HttpListener and Json.NET.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Newtonsoft.Json;

namespace Nancy
{
    public class NancyContext
    {
        public Response Response { get; set; }
        internal string Body;
    }

    public class Response
    {
        internal int StatusCode = 200;
        internal string Contents = "";
        internal readonly WebHeaderCollection Headers = new WebHeaderCollection();
    }

    public static class ResponseExtensions
    {
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }
    }

    public class RouteBuilder
    {
        internal readonly Dictionary<string, Func<dynamic, dynamic>> Routes = new Dictionary<string, Func<dynamic, dynamic>>();

        public Func<dynamic, dynamic> this[string path]
        {
            set { Routes["/" + path.TrimStart('/')] = value; }
        }
    }

    public abstract class NancyModule
    {
        public RouteBuilder Get { get; } = new RouteBuilder();
        public RouteBuilder Post { get; } = new RouteBuilder();
        internal NancyContext Context;
    }

    public class DefaultNancyBootstrapper
    {
        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        internal Response Handle(string method, string path, string body)
        {
            var context = new NancyContext { Body = body, Response = new Response { StatusCode = 404 } };
            var pipelines = new Pipelines();
            RequestStartup(new TinyIoCContainer(), pipelines, context);
            // Unlike Nancy, which picks a single best-matching route, this stub builds every
            // module afresh for each request and runs each matching route. A later match
            // overwrites the earlier response, and a path with no match keeps the 404.
            var modules = GetType().Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(NancyModule)) && !type.IsAbstract);
            foreach (var module in modules.Select(type => (NancyModule)Activator.CreateInstance(type)))
            {
                module.Context = context;
                foreach (var builder in new Dictionary<string, RouteBuilder> { { "GET", module.Get }, { "POST", module.Post } })
                {
                    foreach (var route in builder.Value.Routes)
                    {
                        var regex = new Regex("^" + Regex.Replace(route.Key, "{(\\w+)}", "(?<$1>[^/]+)") + "$", RegexOptions.IgnoreCase);
                        var match = regex.Match(path);
                        if (!match.Success) continue;
                        IDictionary<string, object> parameters = new ExpandoObject();
                        foreach (var name in regex.GetGroupNames().Skip(1))
                        {
                            double number;
                            var value = match.Groups[name].Value;
                            // Captured segments that parse as numbers become double here, whereas
                            // Nancy passes routes dynamic values that convert when used.
                            parameters[name] = double.TryParse(value, out number) ? (object)number : value;
                        }
                        if (method == "OPTIONS") context.Response = new Response();
                        else if (method == builder.Key) context.Response = new Response { Contents = route.Value(parameters) };
                    }
                }
            }
            foreach (var item in pipelines.AfterRequest.Items) item(context);
            return context.Response;
        }

        private class Pipelines : IPipelines
        {
            public AfterPipeline AfterRequest { get; } = new AfterPipeline();
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static T Bind<T>(this NancyModule module)
        {
            // Only the raw body is read, as JSON through Json.NET, whereas Nancy's Bind chooses a
            // deserializer by content type and can also bind query and form values.
            return JsonConvert.DeserializeObject<T>(module.Context.Body);
        }
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        AfterPipeline AfterRequest { get; }
    }

    public class AfterPipeline
    {
        internal readonly List<Action<NancyContext>> Items = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item)
        {
            Items.Add(item);
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly DefaultNancyBootstrapper _bootstrapper;

        public NancyHost(DefaultNancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            _bootstrapper = bootstrapper;
            foreach (var uri in baseUris) _listener.Prefixes.Add(uri.ToString());
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult result)
        {
            if (!_listener.IsListening) return;
            var http = _listener.EndGetContext(result);
            _listener.BeginGetContext(Serve, null);
            try
            {
                var body = new StreamReader(http.Request.InputStream).ReadToEnd();
                var path = http.Request.Url.AbsolutePath;
                var basePath = _listener.Prefixes.Select(prefix => new Uri(prefix).AbsolutePath).First(path.StartsWith);
                var response = _bootstrapper.Handle(http.Request.HttpMethod, path.Substring(basePath.Length - 1), body);
                var contents = Encoding.UTF8.GetBytes(response.Contents);
                http.Response.StatusCode = response.StatusCode;
                http.Response.ContentType = "text/html; charset=utf-8";
                http.Response.Headers.Add(response.Headers);
                http.Response.OutputStream.Write(contents, 0, contents.Length);
            }
            catch (Exception)
            {
                http.Response.StatusCode = 500;
            }
            http.Response.Close();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
