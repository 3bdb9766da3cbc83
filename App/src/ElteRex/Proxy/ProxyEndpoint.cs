/*
 * Dispatches a proxied request: a blank functionName item, or one equal to the configured
 * ThisService entry, goes to VerbAPIMapper; any other name gets a 404 whose body includes that
 * name.
 */
using ElteRex.Services;

using Microsoft.AspNetCore.Http;

using FenvaNo.Services;

namespace ElteRex.Proxy;

public static class ProxyEndpoint
{
	public static async Task HandleAsync(
		[AsParameters] ApiContext ctx)
	{
		string? functionName = ctx.Http.Items["functionName"]?.ToString();
		if (string.IsNullOrWhiteSpace(functionName)
			|| ctx.Cfg.CurrentValue.ThisService[ya.yy.OB()] == functionName)
			await VerbAPIMapper.Map(ctx);
		else
		{
			ctx.Http.Response.StatusCode = StatusCodes.Status404NotFound;
			await ctx.Http.Response.WriteAsync($"{ya.yy.xB()}{functionName}{ya.yy.xb()}",
				ctx.Ct);
		}

	}
}
