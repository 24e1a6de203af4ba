// Stand-in for the EmbedIO library, written from the app's calls: a module that hands the
// requests of one verb below its base route to a callback.
namespace EmbedIO.Actions
{
    public class ActionModule : WebModuleBase
    {
        private readonly HttpVerbs _verb;
        private readonly Func<IHttpContext, Task> _handler;

        public ActionModule(string baseRoute, HttpVerbs verb, Func<IHttpContext, Task> handler)
            : base(baseRoute)
        {
            _verb = verb;
            _handler = handler;
        }

        // Requests of another verb go on to the next module.
        public override bool IsFinalHandler => false;

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            if (!string.Equals(context.Request.HttpMethod, _verb.ToString(), StringComparison.OrdinalIgnoreCase))
                return;
            ((HttpContextImpl)context).SetHandled();
            await _handler(context).ConfigureAwait(false);
        }
    }
}
