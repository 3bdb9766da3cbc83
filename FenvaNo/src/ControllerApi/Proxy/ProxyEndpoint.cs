/*
 * Rejects the request with 404 when the destination app stored in HttpContext.Items differs from
 * the controller-API entry in the current config. Otherwise it sends requests that carry a
 * destination file list to the file-upload handler and all other requests to the verb dispatcher.
 */
using ControllerApi.Services;
using Microsoft.AspNetCore.Http;
using FenvaNo.Config;
using FenvaNo.Services;

namespace ControllerApi.Proxy
{
    public static class ProxyEndpoint
    {
        public static async Task HandleAsync([AsParameters] ApiContext ctx)
        {
            var dstApp = ctx.Http.Items[AppConst.Key_DstApp]?.ToString();
            // An empty destination skips this check, and a missing controller-API entry in the
            // config counts as a mismatch.
            if (!string.IsNullOrWhiteSpace(dstApp) &&
                (!ctx.Cfg.CurrentValue.ThisService.TryGetValue(AppConst.SvcKey_ControllerApi, out var memberApp) ||
                memberApp != dstApp))
            {
                ctx.Http.Response.StatusCode = StatusCodes.Status404NotFound;
                await ctx.Http.Response.WriteAsync(AppConst.Role_ControllerApi + AppConst.BECAUSE_NOT_MACHED_TO_MEMBER_APP_ID + dstApp + AppConst.BECAUSE_NOT_MACHED_TO_MEMBER_APP_ID2, ctx.Ct);
                return;
            }
            string? fileList = ctx.Http.Items[AppConst.Key_DstFile]?.ToString();
            if (!string.IsNullOrEmpty(fileList))
            {
                await ControllerAPI.HandleFileUploadAPI(ctx, fileList);
            }
            else
            {
                await VerbAPIMapper.Map(ctx);
            }
        }
    }
}
