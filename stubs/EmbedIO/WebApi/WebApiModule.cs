// Stand-in for the EmbedIO library, written from the app's calls: a module that answers requests
// with the [Route] methods of controllers created per request.
using System.Globalization;
using System.Reflection;
using EmbedIO.Routing;

namespace EmbedIO.WebApi
{
    public static class WebApiExtensions
    {
        public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure(module);
            return server.WithModule(module);
        }
    }

    /// <summary>
    /// A request is handled when a route of one of its controllers matches the verb and the path
    /// below the base route (trailing '/' ignored); otherwise it goes on to the next module.
    /// </summary>
    public class WebApiModule : WebModuleBase
    {
        private sealed record Endpoint(HttpVerbs Verb, string[] Segments, MethodInfo Method, Func<WebApiController> Factory);

        private readonly List<Endpoint> _endpoints = new();

        public WebApiModule(string baseRoute)
            : base(baseRoute)
        {
        }

        public override bool IsFinalHandler => false;

        public WebApiModule WithController<TController>(Func<TController> factory)
            where TController : WebApiController
        {
            foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                    _endpoints.Add(new Endpoint(route.Verb, Split(route.Route), method, factory));
            }
            return this;
        }

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            var segments = Split(context.RequestedPath);
            foreach (var endpoint in _endpoints)
            {
                if (!string.Equals(endpoint.Verb.ToString(), context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                    continue;
                var values = Match(endpoint.Segments, segments);
                if (values == null) continue;

                ((HttpContextImpl)context).SetHandled();
                await InvokeAsync(endpoint, values, context).ConfigureAwait(false);
                return;
            }
        }

        private static async Task InvokeAsync(Endpoint endpoint, Dictionary<string, string> values, IHttpContext context)
        {
            var controller = endpoint.Factory();
            controller.HttpContext = context;
            try
            {
                // Each parameter is filled only from the route segment of the same name, with
                // names compared ignoring case, and gets null when there is none. EmbedIO also
                // binds parameters marked with attributes such as [QueryField] or [JsonData]; here
                // those attributes are ignored.
                var args = endpoint.Method.GetParameters()
                    .Select(p => values.TryGetValue(p.Name!, out var v) ? Convert(v, p.ParameterType) : null)
                    .ToArray();
                object? result;
                try
                {
                    result = endpoint.Method.Invoke(controller, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                // A returned Task is awaited and then dropped, as is any other return value or the
                // result of a Task<T>. EmbedIO instead serializes a controller method's result
                // into the response, as JSON by default.
                if (result is Task task) await task.ConfigureAwait(false);
            }
            finally
            {
                (controller as IDisposable)?.Dispose();
            }
        }

        private static object? Convert(string value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            return target == typeof(string) ? value : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The "{name}" values when the path fits the route, else null.</summary>
        private static Dictionary<string, string>? Match(string[] route, string[] path)
        {
            if (route.Length != path.Length) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < route.Length; i++)
            {
                if (route[i].Length > 2 && route[i][0] == '{' && route[i][^1] == '}')
                    values[route[i][1..^1]] = path[i];
                else if (!string.Equals(route[i], path[i], StringComparison.Ordinal))
                    return null;
            }
            return values;
        }
    }
}
