// Stand-in for the EmbedIO library, written from the app's calls: the base of every module.
namespace EmbedIO
{
    /// <summary>
    /// A module owns a base route and sees every request whose path is that route or lies below it.
    /// After it has run, the request counts as handled when the module is a final handler (or,
    /// inside this library, when it marked the context handled); otherwise the next module runs.
    /// </summary>
    public abstract class WebModuleBase
    {
        protected WebModuleBase(string baseRoute)
        {
            if (string.IsNullOrEmpty(baseRoute) || baseRoute[0] != '/')
                throw new ArgumentException("A base route must start with '/'.", nameof(baseRoute));
            BaseRoute = baseRoute.Length > 1 ? baseRoute.TrimEnd('/') : baseRoute;
        }

        private string BaseRoute { get; }

        public abstract bool IsFinalHandler { get; }

        protected abstract Task OnRequestAsync(IHttpContext context);

        internal Task HandleRequestAsync(IHttpContext context) => OnRequestAsync(context);

        /// <summary>
        /// The path below the base route, starting with '/', or null when the path is not this
        /// module's ("/docs" owns "/docs" and "/docs/a.pdf", not "/docsx").
        /// </summary>
        internal string? MatchPath(string path)
        {
            if (BaseRoute == "/") return path;
            if (!path.StartsWith(BaseRoute, StringComparison.Ordinal)) return null;
            if (path.Length == BaseRoute.Length) return "/";
            return path[BaseRoute.Length] == '/' ? path[BaseRoute.Length..] : null;
        }
    }
}
