/*
 * Chooses the verb action for a request and hands the request to the handler registered for it,
 * answering 400 when no handler exists. The action comes first from a matching source-function
 * value in Items, then from a non-empty query parameter, then from an action property in a POST or
 * PUT JSON body. The parsed body and the chosen action are cached in Items, so a repeated call
 * reuses them instead of rereading the consumed stream.
 */
using ControllerApi.Proxy;
using FenvaNo.Config;
using FenvaNo.Services;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ControllerApi.Services
{
    public static class VerbAPIMapper
    {
        public static async Task Map([AsParameters] ApiContext ctx)
        {
            // ルーティング登録初期値
            var action = AppConst.ACTION_EXECUTE;
            if (ctx.Http.Items[AppConst.Key_SrcFunc]?.ToString() == AppConst.NETCO_INVOKE_STATUS)
            {
                action = AppConst.NETCO_INVOKE_STATUS; // ステータス確認
            }
            else if (ctx.Http.Request.Query.TryGetValue(AppConst.Q_ACTION, out var qsVal) && !string.IsNullOrEmpty(qsVal.ToString()))
            {
                // Lower-casing makes "Execute" and "EXECUTE" the same lookup key.
                action = qsVal.ToString().ToLower(); // ユーザーが指定したアクション
            }

            // POSTのとき、本体ジェイソンを取得する、失敗したときはACTION値を得られない
            string? rawBody = null;
            System.Text.Json.JsonElement? bodyJson = null;
            if (ctx.Http.Request.Method == HttpMethods.Post || ctx.Http.Request.Method == HttpMethods.Put)
            {
                if (ctx.Http.Items[AppConst.Key_BodyIsJsonChecked] is not true)
                {
                    (rawBody, bodyJson) = await ProxyUtil.GetJsonBody(ctx.Http, ctx.Ct);
                    // The body's action applies only while the default is still in place, so a
                    // status check or a query-string action wins over it.
                    if (action == AppConst.ACTION_EXECUTE && bodyJson?.TryGetProperty(AppConst.Q_ACTION, out var act) == true)
                        action = act.GetString()?.ToLower() ?? action;
                    ctx.Http.Items[AppConst.Key_BodyAsJson] = bodyJson;
                    ctx.Http.Items[AppConst.Key_BodyAltPost] = rawBody;
                    ctx.Http.Items[AppConst.Key_ActionVerb] = action;
                    ctx.Http.Items[AppConst.Key_BodyIsJsonChecked] = true; // リトライ防止
                }
                else
                {
                    // On a repeated call the body stream is already consumed, so the earlier
                    // results are taken back from Items.
                    bodyJson = (System.Text.Json.JsonElement?)ctx.Http.Items[AppConst.Key_BodyAsJson];
                    rawBody = ctx.Http.Items[AppConst.Key_BodyAltPost]?.ToString();
                    action = ctx.Http.Items[AppConst.Key_ActionVerb]?.ToString() ?? action;
                }
            }

            // 振り分けて処理を委譲する
            VerbApiDelegate handler = VerbAPIConfig.GetApiHandler(action);
            if (handler == null)
            {
                await ProxyUtil.SendBadRequestResponse(ctx.Http, ctx.Cfg, AppConst.BAD_REQUEST_INVALID_VERB_API + action + AppConst.BAD_REQUEST_INVALID_VERB_API_END, ctx.Ct);
                return;
            }
            await handler(ctx);
        }
    }
}
