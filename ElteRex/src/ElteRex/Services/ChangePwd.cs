/*
 * Handles a password-change request and answers with a JSON frame. The endpoint reads the request
 * fields and validates them. It then runs a backend call chain: look up the caller's record, check
 * the old password against the stored hash, pick whose record to change, and send two change_user
 * commands (a new password hash, then a device password hash). GetUserInfo and
 * SendChangeUserCommand build the same kind of form-encoded POST to the backend endpoint chosen
 * from configuration. Every outcome, success or error, goes out through SendResponse with HTTP
 * 200, so callers must read the status field in the body.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElteRex.HashCalc;
using ElteRex.IchMessages;
using ElteRex.Proxy;
using ElteRex.NorviniaAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using FenvaNo.Config;
using FenvaNo.Messages;
using FenvaNo.Services;
using netco;
using Norvinia.Diagnostics;

// ReSharper disable InconsistentNaming
namespace ElteRex.Services;

public static class ChangePwd
{
    /// <summary>
    /// Each step below either sends an error frame and returns, or moves on, so at most one
    /// response is written per request.
    /// </summary>
    public static async Task API([AsParameters] ApiContext ctx)
    {
        var http = ctx.Http;
        var httpClientFactory = ctx.HttpClientFactory;
        var cfg = ctx.Cfg;
        var ct = ctx.Ct;

        // Earlier middleware may already have parsed the body and stored it in Items; the "as
        // JsonElement?" cast gives null when the entry is missing or of another type. In that case
        // the body is read here.
        var inputJson = http.Items[ChangePasswordConsts.InputJsonItemKey] as JsonElement?;
        if (inputJson == null)
        {
            (_, inputJson) = await http.GetJsonBody(ct);
        }

        // Null means neither the stored item nor the body gave usable JSON. The caller then gets
        // the expected request format instead of an error frame.
        if (inputJson == null)
        {
            await http.SendBadRequestResponse(cfg, ChangePasswordConsts.ExpectedRequestFormat, ct);
            return;
        }

        // These headers (src, itrn, atrn) are passed on unchanged to both backend calls and to the
        // trace.
        var reqHeaders = http.GetNetcoHeaders();

        // Falls back to the configured default name; the value becomes both the URL path segment
        // and the host header of the backend requests.
        var thisService = cfg.CurrentValue.ThisService.GetValueOrDefault(NetcoConsts.CfgNamePlatformService, NetcoConsts.CfgNamePlatformServiceDefaultVal);

        // get request data

        var username = inputJson.Value.TryGetProperty(ChangePasswordConsts.UserNamePropName, out var username_)
            ? username_.GetString() ?? string.Empty
            : string.Empty;

        // A missing or null property becomes an empty string, just as for the other fields; an
        // empty old password is still hashed and compared below.
        var oldpassword = inputJson.Value.TryGetProperty(ChangePasswordConsts.OldPasswordPropName, out var oldpassword_)
            ? oldpassword_.GetString() ?? string.Empty
            : string.Empty;

        // Optional: when empty or equal to username, the caller changes their own password.
        var for_username = inputJson.Value.TryGetProperty(ChangePasswordConsts.ForUserNamePropName, out var for_username_)
            ? for_username_.GetString() ?? string.Empty
            : string.Empty;

        var newpassword = inputJson.Value.TryGetProperty(ChangePasswordConsts.NewPasswordPropName, out var newpassword_)
            ? newpassword_.GetString() ?? string.Empty
            : string.Empty;

        var servicename = inputJson.Value.TryGetProperty(ChangePasswordConsts.ServiceNamePropName, out var servicename_)
            ? servicename_.GetString() ?? string.Empty
            : string.Empty;

        var origin_ip = inputJson.Value.TryGetProperty(NetcoConsts.OriginIpMsgPropName, out var origin_ip_)
            ? origin_ip_.GetString() ?? string.Empty
            : string.Empty;

        var trnid = inputJson.Value.TryGetProperty(NetcoConsts.TrnIdMsgPropName, out var trnid_)
            ? trnid_.GetString() ?? string.Empty
            : string.Empty;

        var verbattr = inputJson.Value.TryGetProperty(NetcoConsts.NmlVerbAttrName, out var verbattr_)
            ? verbattr_.GetString() ?? string.Empty
            : string.Empty;

        Trace.Info(NetcoConsts.ReqIchGuid,
            $"api_version={reqHeaders.src} username {username} for_username={for_username}");

        // Whitespace-only values count as missing; the old password and service name are not
        // checked here.
        if (string.IsNullOrWhiteSpace(username))
        {
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError, ApiMessages.IchParamInvalidUsernameError,
                string.Empty, null, null, string.Empty, ct);

            return;
        }

        if (string.IsNullOrWhiteSpace(newpassword))
        {
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError, ApiMessages.IchParamInvalidNewPasswordError,
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        // The configured service name picks an entry from Backends. A name with no entry stops the
        // request before any network call.
        var nmlBackendHost = cfg.CurrentValue.ThisService.GetValueOrDefault(NetcoConsts.NmlBackend__Host__ServiceName,
            NetcoConsts.NmlBackend__Host__DefaultServiceName);
        if (!cfg.CurrentValue.Backends.TryGetValue(nmlBackendHost, out var nmlEndPonit))
        {
            Trace.Error(NetcoConsts.ReqIchGuid, "NML BACKEND ENDPOINT: " + nmlBackendHost + " - not exists");
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError,
                "NML BACKEND ENDPOINT: " + nmlBackendHost + " NOT EXISTS", string.Empty, null, null,
                string.Empty, ct);
            return;
        }

        // CALL NML userlist
        
        string httpRequest;
        // GetUserInfo throws on transport errors and on any non-success HTTP status, because it
        // calls EnsureSuccessStatusCode. The message of the exception is passed back to the
        // client.
        try
        {
            httpRequest = await GetUserInfo(httpClientFactory, nmlEndPonit, reqHeaders, thisService, nmlBackendHost, username, ct);
        }
        catch (Exception e)
        {
            Trace.Error(NetcoConsts.ReqIchGuid, "NML userlist call ERROR: " + e.Message);
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError,
                "NML userlist call ERROR: " + e.Message,
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        var userListFrame = new NmlUserResponseFrame();

        // A body that cannot be read as a user-list frame is reported separately from a
        // non-success status inside a readable frame.
        if (!userListFrame.FromJSONMessage(httpRequest))
        {
            Trace.Error(NetcoConsts.ReqIchGuid, "NML userlist answer parsing error");
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError, "NML userlist asnwer parsing error",
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        if (userListFrame.GetStatus() != ApiMessages.NmlStatusSuccess)
        {
            Trace.Warning(NetcoConsts.ReqIchGuid,
                "NML userlist command returns: " + userListFrame.GetStatus() + ", " + userListFrame.GetError());
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError,
                "NML userlist command returns: " + userListFrame.GetError(),
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        var userInfo = userListFrame.GetUserInfo();

        // An ordinal, case-sensitive match is required. A backend record for a different spelling
        // of the name is treated as a failed change, not as a lookup error.
        if (userInfo.username != username)
        {
            Trace.Warning(NetcoConsts.ReqIchGuid,
                $"NML returns username {username} does not equal to username specified {userInfo.username}");
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError, ApiMessages.IchParamErrorChangePassword,
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        // One instance computes both the old and the new hashes from the same userInfo, so they
        // are derived the same way.
        var netco = new CybeBexService(new FenvaNo.Services.IchInterface());

        var oldPwdHash = netco.MakeNETCOPasswordHash(userInfo, oldpassword);

        // The stored hash must be present, at least 16 characters long and equal to the hash of
        // the supplied old password. Any other case gets the same generic error, so the reply does
        // not say which check failed.
        if (string.IsNullOrEmpty(userInfo.password_hash) || userInfo.password_hash.Length < 16 ||
            userInfo.password_hash != oldPwdHash)
        {
            Trace.Warning(NetcoConsts.ReqIchGuid,
                "old password from user " + username + " does not equal to old password in nml");
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError,
                ApiMessages.IchParamErrorChangePassword, string.Empty, null, null, string.Empty, ct);
            return;
        }

        // настройка имени подразделения, к которому относится изменяемый пользователь. Либо имя того, кто меняет пароль, либо родительской группы
        var group = username;
        // For another user's profile, the caller's record must carry a non-empty group and
        // group_is_admin equal to ApiMessages.True; otherwise the request is refused. The
        // old-password check above still applies to the caller, not to for_username.
        if (!string.IsNullOrEmpty(for_username) && (for_username != username))
        {
            if (string.IsNullOrEmpty(userInfo.group) ||
                userInfo.group_is_admin != ApiMessages.True)
            {
                Trace.Warning(NetcoConsts.ReqIchGuid, $"{username} request refuse: impossible change his own alien password in profile {for_username} of limited access");
                await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip, servicename, thisService, ApiMessages.NmlStatusError,
                    ApiMessages.IchParamImpossibleChangePasswordInThisProfile, string.Empty, null, null, string.Empty, ct);
                return;
            }

            group = for_username;
            Trace.Debug(NetcoConsts.ReqIchGuid, $"user {username} can change other password in profile of {group}");
        }

        // вычислить хеш нового пароля
        var newPwdHash = netco.MakeNETCOPasswordHash(userInfo, newpassword);

        // Both change_user commands go to group, which is either the caller or for_username, as
        // decided above.
        string unlockHttpRequest;
        try
        {
            // The first command sends the new password hash under the Unlock verb.
            unlockHttpRequest = await SendChangeUserCommand(httpClientFactory, nmlEndPonit, reqHeaders, thisService, nmlBackendHost, group, FileLibConsts.Unlock, newPwdHash, ct);
        }
        catch (Exception e)
        {
            Trace.Error(NetcoConsts.ReqIchGuid, "NML change_user " + FileLibConsts.Unlock + " call ERROR: " + e.Message);
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError,
                "NML change_user " + FileLibConsts.Unlock + " call ERROR: " + e.Message,
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        // The parse result is not checked here; only the status read from the frame is used in the
        // final decision.
        var newPwdResultFrame = new NmlUpdateResponseFrame();
        newPwdResultFrame.FromJSONMessage(unlockHttpRequest);
        var unlockStatus = newPwdResultFrame.GetStatus();

        // вычислить хеш нового пароля устройства
        var newDevicePwdHash = netco.MakeDevicePasswordHash(userInfo, newpassword);

        // Runs only if the unlock call returned an HTTP success. If this call throws, the unlock
        // command has already been sent and is not undone here; the client still receives an error
        // frame.
        string devicePwdHttpRequest;
        try
        {
            devicePwdHttpRequest = await SendChangeUserCommand(httpClientFactory, nmlEndPonit, reqHeaders, thisService, nmlBackendHost, group, FileLibConsts.DevicePassword, newDevicePwdHash, ct);
        }
        catch (Exception e)
        {
            Trace.Error(NetcoConsts.ReqIchGuid, "NML change_user " + FileLibConsts.DevicePassword + " call ERROR: " + e.Message);
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip,
                servicename, thisService, ApiMessages.NmlStatusError,
                "NML change_user " + FileLibConsts.DevicePassword + " call ERROR: " + e.Message,
                string.Empty, null, null, string.Empty, ct);
            return;
        }

        var devicePwdResultFrame = new NmlUpdateResponseFrame();
        devicePwdResultFrame.FromJSONMessage(devicePwdHttpRequest);
        var devicePwdStatus = devicePwdResultFrame.GetStatus();
        // The device-password reply must name the same account as group for the change to be
        // reported as successful.
        var updatedUserInfo = devicePwdResultFrame.GetUserInfo();

        Trace.Debug(NetcoConsts.ReqIchGuid, "nml update user return status " + unlockStatus + ", device password status " + devicePwdStatus);

        // Success needs three things: both command statuses equal NmlStatusSuccess, and the
        // updated record's username equals group. A failed unlock with a successful device update
        // still ends in an error.
        if (unlockStatus == ApiMessages.NmlStatusSuccess && devicePwdStatus == ApiMessages.NmlStatusSuccess && updatedUserInfo.username == group)
        {
            // Produces a 20-character id: month and day as four digits, then two 8-digit hex parts
            // (see MakeTrnId).
            var securesessionid = MakeTrnId(username, oldpassword);
            // The JSON comes from the caller's record as fetched before the change, not from the
            // updated record.
            var complete_user_json = userInfo.ToJSONString(string.Empty);
            string? group_json = null;
            if (!string.IsNullOrEmpty(userInfo.group))
            {
                // Backslashes are doubled first so that the backslashes added for quotes are not
                // doubled again. For example, a\b"c becomes a\\b\"c, and an apostrophe ' becomes
                // \'.
                group_json = userInfo.group.Replace(@"\", @"\\").Replace("\'", @"\'").Replace("\"", @"\""");
            }

            Trace.Info(NetcoConsts.ReqIchGuid, "Сhanged password for user " + group + " by user " + username + " using standard unlock function");
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip, servicename, thisService,
                ApiMessages.NmlStatusSuccess, string.Empty, securesessionid, complete_user_json, group_json, for_username, ct);
            return;
        }

        // An empty device status means the device reply carried no readable status. That case gets
        // its own error text instead of the generic failure.
        if (string.IsNullOrEmpty(devicePwdResultFrame.GetStatus()))
        {
            var errmsg = "password_updated_but not confirmed by user " + username;
            Trace.Error(NetcoConsts.ReqIchGuid, errmsg);
            await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip, servicename, thisService,
                ApiMessages.NmlStatusError, errmsg, string.Empty, null, null, string.Empty, ct);
            return;
        }

        // Any other mix of statuses, including a username mismatch in the updated record, ends
        // here with the generic change-password error.
        await SendResponse(http, ChangePasswordConsts.VerbName, trnid, verbattr, username, origin_ip, servicename, thisService,
            ApiMessages.NmlStatusError, ApiMessages.IchParamErrorChangePassword, string.Empty, null, null, string.Empty, ct);
    }

    private static async Task<string> GetUserInfo(IHttpClientFactory httpClientFactory, BackendEndpoint backend, NetcoHeaders reqHeaders, string thisService, string nmlBackendHost, string username, CancellationToken ct)
    {
        var httpRequestData = "username=" + Uri.EscapeDataString(username) + "&";
        var req = $"{backend.Scheme}://{backend.Host}:{backend.Port}/{thisService}?host={nmlBackendHost}&atrn={reqHeaders.atrn}";
            
        Trace.Debug(NetcoConsts.ReqIchGuid, "nml userlist req: " + req);

        var httpClient = httpClientFactory.CreateClient(NetcoConsts.HttpClientName);
        var httpReq = new HttpRequestMessage(HttpMethod.Post, req)
        {
            Content = new StringContent(httpRequestData, Encoding.UTF8, NetcoConsts.HttpFormUrlencoded)
        };
        // The src header carries itrn while the atrn header carries atrn; both calls set the same
        // four headers.
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpSrcHeader, reqHeaders.itrn.ToString());
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpAtrnHeader, reqHeaders.atrn.ToString());
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpHostHeader, thisService);
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpOriginalHostHeader, nmlBackendHost);

        var response = await httpClient.SendAsync(httpReq, ct);

        // Throws HttpRequestException on a non-2xx status, which API catches and turns into an
        // error frame.
        response.EnsureSuccessStatusCode();
        var httpRequest = await response.Content.ReadAsStringAsync(ct);
        return httpRequest;
    }

    /// <summary>
    /// Same URL, headers and error behaviour as GetUserInfo. The form body adds verb and pass_hash;
    /// only username is URL-escaped. The verb and hash are inserted exactly as given.
    /// </summary>
    private static async Task<string> SendChangeUserCommand(IHttpClientFactory httpClientFactory, BackendEndpoint backend, NetcoHeaders reqHeaders, string thisService, string nmlBackendHost, string username, string verb, string pass_hash, CancellationToken ct)
    {
        var httpRequestData = "username=" + Uri.EscapeDataString(username) + "&verb=" + verb + "&pass_hash=" + pass_hash + "&";
        var req = $"{backend.Scheme}://{backend.Host}:{backend.Port}/{thisService}?host={nmlBackendHost}&atrn={reqHeaders.atrn}";

        Trace.Debug(NetcoConsts.ReqIchGuid, "send change_user " + verb + ", req " + req);

        var httpClient = httpClientFactory.CreateClient(NetcoConsts.HttpClientName);
        var httpReq = new HttpRequestMessage(HttpMethod.Post, req)
        {
            Content = new StringContent(httpRequestData, Encoding.UTF8, NetcoConsts.HttpFormUrlencoded)
        };
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpSrcHeader, reqHeaders.itrn.ToString());
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpAtrnHeader, reqHeaders.atrn.ToString());
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpHostHeader, thisService);
        httpReq.Headers.TryAddWithoutValidation(NetcoConsts.HttpOriginalHostHeader, nmlBackendHost);

        var response = await httpClient.SendAsync(httpReq, ct);

        response.EnsureSuccessStatusCode();
        var httpRequestResponse = await response.Content.ReadAsStringAsync(ct);
        return httpRequestResponse;
    }

    /// <summary>
    /// Builds an id from MMdd, an 8-digit hex hash of the two strings plus the current time, and an
    /// 8-digit hex random value. For example, on 5 March it starts with "0305". string.GetHashCode
    /// differs between process runs, and the random part lies in [0, int.MaxValue), so it always
    /// fits in eight hex digits.
    /// </summary>
    private static string MakeTrnId(string host, string username)
    {
        // Local time is used; the second DateTime.Now inside the hash is read separately, so it
        // can differ slightly from the month and day taken here.
        var now = DateTime.Now;
        return now.Month.ToString("00") + now.Day.ToString("00") +
               (host + username + DateTime.Now).GetHashCode().ToString("X8") +
               RandomNumberGenerator.GetInt32(int.MaxValue).ToString("X8");
    }

    /// <summary>
    /// Writes the final reply. The HTTP status is always 200, and success or failure is carried
    /// only in the status, authstatus and error fields of the frame.
    /// </summary>
    private static async Task SendResponse(HttpContext http,
        string verb, string trnid, string verbattr, string username,
        string origin_ip, string servicename, string thisService,
        string status, string error, string securesessionid, string? userinfo_json, string? groupinfo_json,
        string? for_username, CancellationToken ct)
    {
        http.Response.StatusCode = StatusCodes.Status200OK;
        http.Response.ContentType = NetcoConsts.HttpJsonContentType;

        var jobj = new CybeBexAuthFrame();
        jobj.Content.trnid = trnid ?? string.Empty;
        jobj.Content.verb = verb;
        jobj.Content.verbattr = verbattr ?? string.Empty;
        jobj.Content.status = status;
        jobj.Content.error = error ?? string.Empty;
        // The success message is set only when the status is NmlStatusSuccess, with thisService
        // appended to it.
        jobj.Content.message = status == ApiMessages.NmlStatusSuccess ? ChangePasswordConsts.SuccessMessage + thisService : string.Empty;
        jobj.Content.origin_ip = origin_ip ?? string.Empty;
        jobj.Content.servicename = servicename ?? string.Empty;
        jobj.Content.username = username ?? string.Empty;
        // Both password fields are always sent empty, so no password is echoed back to the client.
        jobj.Content.password = string.Empty;
        jobj.Content.for_username = for_username ?? string.Empty;
        jobj.Content.newpassword = string.Empty;
        jobj.Content.authstatus = status;
        jobj.Content.securesessionid = securesessionid ?? string.Empty;
        // These stay null on every error path, because callers pass null unless the change
        // succeeded.
        jobj.Content.userinfo_json = userinfo_json;
        jobj.Content.groupinfo_json = groupinfo_json;

        var response = jobj.ToStringJSON();

        // Nothing is written to the response before this call, so an earlier early return leaves
        // the response untouched for the next path to fill.
        await http.Response.WriteAsync(response, ct);
    }
}
