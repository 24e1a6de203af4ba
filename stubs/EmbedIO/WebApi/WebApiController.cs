// Stand-in for the EmbedIO library, written from the app's calls: the base of the app's
// controllers, created once per request.
namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        /// <summary>The request being answered; set before the route method runs.</summary>
        public IHttpContext HttpContext { get; internal set; }
    }
}
