// Stand-in for the EmbedIO library, written from the app's calls: marks a controller method with
// the verb and the route (relative to the web API's base route) it answers.
namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RouteAttribute : Attribute
    {
        /// <param name="route">A path starting with '/', whose segments are literals or "{name}" parameters.</param>
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }
        public string Route { get; }
    }
}
