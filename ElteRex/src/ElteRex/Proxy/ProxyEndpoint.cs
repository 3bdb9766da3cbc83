/*
 * Routes each request by the verb an earlier step stored in the request's Items. Until a
 * non-default process name is set it answers 500. Verbs that are empty, name this process or point
 * to a backend marked local are handled here through VerbAPIMapper. Verbs missing from the
 * configured Backends get 400, and all others go to ProxyForwarder.
 */
using ElteRex.Services;
using FenvaNo.Info;
using FenvaNo.Services;

namespace ElteRex.Proxy;

public static class ProxyEndpoint
{
    public static async Task HandleAsync([AsParameters] ApiContext ctx)
    {
        var verb = ctx.Http.Items[Constants.VERB_PROPERTY_KEY]?.ToString();

        // This check runs before any routing, so nothing is served or forwarded while the process
        // name is still the default.
        if (AppInfo.IsProcessNameDefault)
        {
            ctx.Http.Response.StatusCode = 500;
            await ctx.Http.Response.WriteAsync(Constants.PROCESS_NAME_ERR, ctx.Ct);
            return;
        }

        if (string.IsNullOrWhiteSpace(verb) || AppInfo.ProcessName == verb)
        {
            await VerbAPIMapper.Map(ctx);
            return;
        }

        var backends = ctx.Cfg.CurrentValue.Backends;

        if (!backends.TryGetValue(verb, out var backend))
        {
            Console.WriteLine($"BACKEND CONFIG NOT CONTAINS verb={verb}, backends={string.Join(", ", ctx.Cfg.CurrentValue.Backends.Keys)}");
            ctx.Http.Response.StatusCode = 400;
            await ctx.Http.Response.WriteAsync($"WRONG VERB verb={verb}", ctx.Ct);
            return;
        }

        if (backend.Host == AppInfo.ProcessName ||
            backend.Host == Constants.BACKEND_NAME_LOCAL ||
            backend.Scheme == Constants.BACKEND_NAME_LOCAL)
        {
            await VerbAPIMapper.Map(ctx);
            return;
        }

        await ProxyForwarder.ForwardAsync(ctx.Http, ctx.HttpClientFactory, backend, ctx.Ct);
    }
}
