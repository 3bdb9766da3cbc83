/*
 * Answers a session-state query with a success frame that echoes the caller's transaction id and
 * gid. The JSON body is taken from the request's Items when an earlier step stored it, otherwise
 * it is read through ProxyUtil.GetJsonBody. The Netco headers supply the user and router ids, and
 * configuration supplies this service's name for the frame's message.
 */
#pragma warning disable CS8618
#pragma warning disable CS0219
#pragma warning disable CS8603
#pragma warning disable CS8604
using System.Text.Json;
using ElteRex.IchMessages;
using ElteRex.Proxy;
using FenvaNo.Services;
using Norvinia.Diagnostics;

namespace ElteRex.Services;

public static class SessionState
{
    public static async Task API([AsParameters] ApiContext ctx)
    {
        var http = ctx.Http;
        var cfg = ctx.Cfg;
        var ct = ctx.Ct;

        var body = http.Items[Constants.JSON_BODY_KEY] as JsonElement?
                  ?? (await ProxyUtil.GetJsonBody(http, ct)).Item2;

        if (body == null)
        {
            await ProxyUtil.SendBadRequestResponse(http, cfg, "EMPTY JSON CONTENT", ct);
            return;
        }

        var headers = ProxyUtil.GetNetcoHeaders(http);
        var thisSystemName = cfg.CurrentValue.ThisService.GetValueOrDefault(
            Constants.BACKEND_NAME_ICH,
            Constants.BACKEND_NAME_ICH_DEFAULT);

        // A missing field becomes Constants.EMPTY, while a field that is present but neither a
        // string nor null makes GetString throw.
        var trnId = body.Value.TryGetProperty(Constants.TRNID, out var trnEl) ? trnEl.GetString() ?? Constants.EMPTY : Constants.EMPTY;
        var gid = body.Value.TryGetProperty(Constants.GID, out var gidEl) ? gidEl.GetString() ?? Constants.EMPTY : Constants.EMPTY;
        var seUid = headers.userid;

        Trace.Info("/SessionStateGET", $"START trnid={trnId}, src={headers.src} user_id={seUid} se_uid={headers.se_uid}");

        // Once the body check and field reads pass, the response is always 200 with status
        // SUCCESS, since nothing below validates the ids.
        http.Response.StatusCode = 200;
        http.Response.ContentType = "application/json";

        var frame = new CybeBexBaseFrame();
        frame.SetContent(new IchMsgBaseContent());
        frame.GetContent().trnid = trnId;
        frame.GetContent().verb = Constants.VERB_STATE_QUERRY;
        frame.GetContent().verbattr = gid;
        frame.GetContent().status = Constants.SUCCESS;
        frame.GetContent().error = Constants.EMPTY;
        // The timestamp is the server's local time with milliseconds, not UTC.
        frame.GetContent().message =
            $"INSTANCE router OPERATED USER OPERATION, seUid={seUid}, gid={gid}, routerId={headers.src}, trnAbonentId={thisSystemName}, currentDate={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}";

        await http.Response.WriteAsync(frame.ToStringJSON(), ct);
    }
}
