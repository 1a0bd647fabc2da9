/*
 * Adds CORS headers to every response by hooking each request's after-request pipeline, then hands
 * the rest of request setup to the default Nancy bootstrapper.
 */
using Nancy;
using Nancy.TinyIoc;
using Nancy.Bootstrapper;

namespace CyneVan
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            // The hook runs after the route handler, so the headers land on whatever response it
            // produced.
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                ctx.Response
                    .WithHeader("Access-Control-Allow-Origin", "*")
                    .WithHeader("Access-Control-Allow-Methods", "POST,GET")
                    .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type");

            });

            base.RequestStartup(container, pipelines, context);
        }
    }
}
