/*
 * Authenticates a user from a JSON request body, either by forwarding that body unchanged to the
 * URL configured under IchGroup or by checking the credentials itself. The local check asks the
 * configured backend for the user's record, parses it into an NmlUserResponseFrame, checks its
 * status and username, recomputes the password hash and compares it in constant time. Each answer
 * DispatchAuth writes, accepted or rejected, is a CybeBexAuthFrame sent with HTTP 200 through one
 * of the two SendOkResponse overloads. No state is kept between requests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ElteRex.HashCalc;
using ElteRex.IchMessages;
using ElteRex.Proxy;
using ElteRex.NorviniaAuth;
using FenvaNo.Services;
using FenvaNo.Config;
using Norvinia.Diagnostics;
using netco;

using fa=ElteRex.fa;

namespace ElteRex.Services {
    //------------------------------------------------------------------------------------
    public static class Authenticate {
        //------------------------------------------------------------------------------------
        public static async Task API([AsParameters] ApiContext ctx) {
            HttpContext          http   = ctx.Http;
            IHttpClientFactory   httpCf = ctx.HttpClientFactory;
            IOptionsMonitor<BackendConfig> cfg = ctx.Cfg; 
            CancellationToken  ct = ctx.Ct;

            // Lire le body intentionnellement consomme par le middleware d'entree (NETCO)
            JsonElement?   j = http.Items[fa.fm.dp()] as JsonElement?; 
            // The `as JsonElement?` cast yields null both when the item is missing and when it
            // holds another type, so either case falls back to reading the body here; an
            // unreadable body ends the request with the bad-request response.
            if (!j.HasValue) {
                var  r = await ProxyUtil.GetJsonBody(http, ct);
                if (!r.elem.HasValue) {
                    await ProxyUtil.SendBadRequestResponse(http, cfg, fa.fm.EE(), ct);
                    return;
                }
                j = r.elem.Value;
            }
            
            var  nhdr     = ProxyUtil.GetNetcoHeaders(http);
            // The service name comes from the ThisService config map, with a default when the key
            // is absent; it is used in the backend URL, its headers and the success message.
            var  service  = (cfg.CurrentValue.ThisService.GetValueOrDefault(fa.fm.cK(), fa.fm.Ee()));

            // Each field is fa.fm.E() when the property is missing or JSON null; a present
            // non-string value such as a number makes GetString throw InvalidOperationException,
            // which is not caught here.
            string  username    = j.Value.TryGetProperty(fa.fm.bb(), out var userProp) ? (userProp.GetString() ?? fa.fm.E()) : fa.fm.E();
            string  password    = j.Value.TryGetProperty(fa.fm.dF(), out var passProp) ? (passProp.GetString() ?? fa.fm.E()) : fa.fm.E();
            string  serviceName = j.Value.TryGetProperty(fa.fm.de(), out var svcProp)  ? (svcProp.GetString()  ?? fa.fm.E()) : fa.fm.E();
            string  originIp    = j.Value.TryGetProperty(fa.fm.dE(), out var ipProp)   ? (ipProp.GetString()   ?? fa.fm.E()) : fa.fm.E();
            string  trnId       = j.Value.TryGetProperty(fa.fm.bg(), out var trnProp)  ? (trnProp.GetString()  ?? fa.fm.E()) : fa.fm.E();
            string  verbAttr    = j.Value.TryGetProperty(fa.fm.bf(), out var vaProp)   ? (vaProp.GetString()   ?? fa.fm.E()) : fa.fm.E();
            
            // Only the source header, username, service name and origin IP are logged; the
            // password stays out of the trace.
            Trace.Info(fa.fm.EF(), fa.fm.Ef() + nhdr.src + fa.fm.EG() + username + fa.fm.Eg() + serviceName + fa.fm.EH() + originIp + fa.fm.bK());

            // A blank username is rejected before the proxy check, so such requests are never
            // forwarded and never reach the backend.
            if (string.IsNullOrWhiteSpace(username)) {
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service, fa.fm.Eh(), ct);
                return;
            }

            // Proxy transparent si IchGroup configure
            string  ichGroup = cfg.CurrentValue.ThisService.GetValueOrDefault(fa.fm.EI(), fa.fm.E());
            // Proxying needs a value that is non-blank, at least three characters long and, once
            // lowercased and trimmed, different from fa.fm.Ei(); a two-character value such as
            // "ab" falls through to the local check.
            if (!string.IsNullOrWhiteSpace(ichGroup) && ichGroup.Length >= 3 && ichGroup.ToLower().Trim() != fa.fm.Ei()) {
                await ForwardToEbanking(http, httpCf, ichGroup, j, ct);
                return;
            }

            await DispatchAuth(http, httpCf, cfg, nhdr, username, password, serviceName, originIp, trnId, verbAttr, service, ct);
        }

        //------------------------------------------------------------------------------
        private static async Task ForwardToEbanking(HttpContext http, IHttpClientFactory httpFactory,
                                                     string ichGroup, JsonElement? j, CancellationToken ct) {
            Trace.Info(fa.fm.EF(), fa.fm.EJ() + ichGroup);
            var  client = httpFactory.CreateClient(fa.fm.G());
            // GetRawText forwards the body exactly as received, so fields this method does not
            // read still reach the target.
            string  forwardBody = j?.GetRawText() ?? fa.fm.Ej();
            var  content = new StringContent(forwardBody, System.Text.Encoding.UTF8, fa.fm.ds());
            try {
                var  resp = await client.PostAsync(ichGroup, content, ct);
                var  respContent = await resp.Content.ReadAsStringAsync(ct);
                // Upstream status code and body are passed back as they are, with the content type
                // replaced by fa.fm.bM().
                http.Response.StatusCode = (int)resp.StatusCode;
                http.Response.ContentType = fa.fm.bM();
                await http.Response.WriteAsync(respContent, ct);
            }
            catch(Exception ex) {
                // Any exception, including cancellation through ct, is answered with 502 and a
                // frame whose error text carries the exception message.
                Trace.Error(fa.fm.EF(), fa.fm.EK() + ex.Message);
                http.Response.StatusCode = 502;
                http.Response.ContentType = fa.fm.bM();
                var  errFrame = new CybeBexAuthFrame();
                errFrame.Content.verb       = fa.fm.bQ();
                errFrame.Content.status     = fa.fm.bG();
                errFrame.Content.error      = fa.fm.Ek() + ex.Message;
                errFrame.Content.authstatus = fa.fm.bG();
                await http.Response.WriteAsync(errFrame.ToStringJSON(), ct);
            }
        }

        //------------------------------------------------------------------------------------
        private static async Task DispatchAuth(HttpContext http, IHttpClientFactory httpFactory,
                                               IOptionsMonitor<BackendConfig> cfg, NetcoHeaders nhdr,
                                               string username, string password,
                                               string serviceName, string originIp,
                                               string trnId, string verbAttr,
                                               string service, CancellationToken ct) {
            string  backendName = cfg.CurrentValue.ThisService.GetValueOrDefault(fa.fm.EL(), fa.fm.El());
            // An unknown backend name is reported through the error overload with HTTP 200, not as
            // a server error.
            if (!cfg.CurrentValue.Backends.TryGetValue(backendName, out var bcfg)) {
                Trace.Error(fa.fm.EF(), fa.fm.EM() + backendName + fa.fm.Em());
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                      fa.fm.EM() + backendName + fa.fm.EN(), ct);
                return;
            }

            string  nmlResponseJson;
            try {
                // Network failures and non-success backend statuses both arrive here as
                // exceptions, because CallNmlBackend calls EnsureSuccessStatusCode.
                nmlResponseJson = await CallNmlBackend(httpFactory, bcfg, nhdr, service, backendName, username, ct);
            }
            catch(Exception ex) {
                Trace.Error(fa.fm.EF(), fa.fm.En() + ex.Message);
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                      fa.fm.EO() + ex.Message, ct);
                return;
            }

            Trace.Debug(fa.fm.EF(), fa.fm.Eo() + (nmlResponseJson?.Length  ?? 0));

            var  nmlFrame = new netco.NmlUserResponseFrame();
            if(!nmlFrame.FromJSONMessage(nmlResponseJson)) {
                Trace.Error(fa.fm.EF(), fa.fm.EP());
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                      fa.fm.Ep(), ct);
                return;
            }

            // fa.fm.bL() is the same value the success overload writes into status and authstatus,
            // so the backend and this service share one success marker.
            if(nmlFrame.GetStatus() != fa.fm.bL()) {
                Trace.Warning(fa.fm.EF(), fa.fm.EQ() + nmlFrame.GetStatus() + fa.fm.Eq() + nmlFrame.GetError());
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                      fa.fm.ER() + nmlFrame.GetError(), ct);
                return;
            }

            var  userInfo = nmlFrame.GetUserInfo();
            // Plain string equality is ordinal and case-sensitive, so a backend record for "Alice"
            // does not match a request for "alice".
            if(userInfo.username != username) {
                Trace.Warning(fa.fm.EF(), fa.fm.Er() + username + fa.fm.ES() + userInfo.username + fa.fm.Es());
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                      fa.fm.ET(), ct);
                return;
            }

            var  hashSvc  = new CybeBexService(new FenvaNo.Services.IchInterface());
            // The hash is recomputed from the backend's user record and the submitted password,
            // then compared with the stored password_hash.
            string  recalcHash = hashSvc.MakeNETCOPasswordHash(userInfo, password);
            // Only the lengths of the stored and recomputed hashes are logged, never their
            // contents.
            Trace.Debug(fa.fm.EF(), fa.fm.Et() + (userInfo.password_hash?.Length ?? 0) + fa.fm.EU() + (recalcHash?.Length ?? 0));
            // Empty stored hashes and those under 16 characters are rejected outright;
            // FixedTimeEquals returns false for byte arrays of different lengths, and for equal
            // lengths its run time does not depend on where the bytes differ.
            if(string.IsNullOrEmpty(userInfo.password_hash) ||
               userInfo.password_hash.Length < 16       ||
               !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(userInfo.password_hash),
                                                        System.Text.Encoding.UTF8.GetBytes(recalcHash ?? string.Empty))) {
                Trace.Warning(fa.fm.EF(), fa.fm.Eu() + username + fa.fm.Es());
                await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                      fa.fm.ET(), ct);
                return;
            }

            // The session id returned to the client is built by MakeTrnId from the credentials,
            // the clock and a random number, and is not stored here.
            string  sessionId       = MakeTrnId(username, password);
            Trace.Info(fa.fm.EF(), fa.fm.EV() + username + fa.fm.Ev() + (sessionId?.Length ?? 0));

            string  userInfoJson    = userInfo.ToJSONString(fa.fm.E());
            string? groupInfoJson   = null;
            // With a null or empty group, groupInfoJson stays null and is written into the frame
            // as null.
            if(!string.IsNullOrEmpty(userInfo.group)) {
                // The three Replace calls run in order, each on the previous result, so reordering
                // them can change the output when one replacement produces text matched by a later
                // one.
                groupInfoJson = userInfo.group
                    .Replace(fa.fm.EW(), fa.fm.Ew())
                    .Replace(fa.fm.EX(), fa.fm.Ex())
                    .Replace(fa.fm.EY(), fa.fm.Ey());
            }

            await SendOkResponse(http, nhdr, trnId, verbAttr, username, originIp, serviceName, service,
                                  sessionId, userInfoJson, groupInfoJson, ct);
        }

        //------------------------------------------------------------------------------------
        private static async Task<string> CallNmlBackend(IHttpClientFactory httpFactory,
                                                          BackendEndpoint ep, NetcoHeaders nhdr,
                                                          string service, string backendName,
                                                          string username, CancellationToken ct) {
            // JsonEncodedText escapes quotes and control characters in the username, so it cannot
            // break out of the JSON string literal placed between EZ() and Ez().
            string  body = fa.fm.EZ() + JsonEncodedText.Encode(username ?? string.Empty).Value + fa.fm.Ez();
            // The URL joins the endpoint's scheme, host and port with the service, backend name
            // and nhdr.atrn; none of these parts are URL-encoded here.
            string  url  = $"{ep.Scheme}{fa.fm.eA()}{ep.Host}{fa.fm.ea()}{ep.Port}{fa.fm.eB()}{service}{fa.fm.eb()}{backendName}{fa.fm.eC()}{nhdr.atrn}";
            Trace.Debug(fa.fm.EF(), fa.fm.ec() + url);

            var  client = httpFactory.CreateClient(fa.fm.G());
            var  req    = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, fa.fm.ds());
            // TryAddWithoutValidation skips header-value checks and returns false instead of
            // throwing, so a rejected header is silently left off the request.
            req.Headers.TryAddWithoutValidation(fa.fm.bz(),    nhdr.itrn.ToString());
            req.Headers.TryAddWithoutValidation(fa.fm.CA(),    nhdr.atrn.ToString());
            req.Headers.TryAddWithoutValidation(fa.fm.Ca(),    service);
            req.Headers.TryAddWithoutValidation(fa.fm.CB(),    backendName);

            var  resp = await client.SendAsync(req, ct);
            // A non-2xx status throws HttpRequestException here, which DispatchAuth turns into an
            // error reply.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync(ct);
        }

        //------------------------------------------------------------------------------------
        private static string MakeTrnId(string username, string password) {
            // The id is month and day formatted with bU(), then a hash of username, password and a
            // second DateTime.Now reading, then a random number in 0 to int.MaxValue - 1, both
            // formatted with bu(); string.GetHashCode is randomized per process in .NET, so the
            // middle part differs across restarts for the same input.
            DateTime  n   = DateTime.Now;
            return n.Month.ToString(fa.fm.bU()) + n.Day.ToString(fa.fm.bU()) +
                   (username + password + DateTime.Now.ToString()).GetHashCode().ToString(fa.fm.bu()) +
                   RandomNumberGenerator.GetInt32(int.MaxValue).ToString(fa.fm.bu());
        }

        //-----------------------------------------------------------------------------------
        private static async Task SendOkResponse(HttpContext http, NetcoHeaders nhdr,
                                                  string trnId, string verbAttr,
                                                  string username, string originIp, string serviceName,
                                                  string service, string errorMsg,
                                                  CancellationToken ct) {
            // Rejections still use HTTP 200; callers tell outcomes apart by status and authstatus,
            // both set to fa.fm.bG() here, and by the error text.
            http.Response.StatusCode  = 200;
            http.Response.ContentType = fa.fm.bM();
            string  authSecureSessionId     = fa.fm.E(); 

            var  resp = new CybeBexAuthFrame();
            resp.Content.trnid           = trnId       ?? fa.fm.E();
            resp.Content.verb            = fa.fm.bQ();
            resp.Content.verbattr        = verbAttr    ?? fa.fm.E();
            resp.Content.status          = fa.fm.bG();
            resp.Content.error           = errorMsg    ?? fa.fm.E();  
            resp.Content.message         = fa.fm.E();
            resp.Content.origin_ip       = originIp    ?? fa.fm.E();
            resp.Content.servicename     = serviceName ?? fa.fm.E();
            resp.Content.username        = username    ?? fa.fm.E();
            // password, for_username and newpassword are always written as fa.fm.E(), so the
            // submitted password is never echoed back.
            resp.Content.password        = fa.fm.E();
            resp.Content.for_username    = fa.fm.E();
            resp.Content.newpassword     = fa.fm.E();
            resp.Content.authstatus      = fa.fm.bG();
            // This overload never issues a session id; authSecureSessionId is fixed at fa.fm.E().
            resp.Content.securesessionid = authSecureSessionId;
            await http.Response.WriteAsync(resp.ToStringJSON(), ct);
        }

        //-----------------------------------------------------------------------------------
        private static async Task SendOkResponse(HttpContext http, NetcoHeaders nhdr,
                                                  string trnId, string verbAttr,
                                                  string username, string originIp, string serviceName,
                                                  string service, string secureSessionId,
                                                  string? userInfoJson, string? groupInfoJson,
                                                  CancellationToken ct) {
            http.Response.StatusCode  = 200;
            http.Response.ContentType = fa.fm.bM();

            var  resp = new CybeBexAuthFrame();
            resp.Content.trnid           = trnId           ?? fa.fm.E();
            resp.Content.verb            = fa.fm.bQ();
            resp.Content.verbattr        = verbAttr        ?? fa.fm.E();
            // status and authstatus both take fa.fm.bL(), the value DispatchAuth required from the
            // backend before reaching this point.
            resp.Content.status          = fa.fm.bL();
            resp.Content.error           = fa.fm.E();
            // The message is fa.fm.eD() followed by the configured service name, not the
            // serviceName sent by the client.
            resp.Content.message         = fa.fm.eD() + service;
            resp.Content.origin_ip       = originIp        ?? fa.fm.E();
            resp.Content.servicename     = serviceName     ?? fa.fm.E();
            resp.Content.username        = username        ?? fa.fm.E();
            resp.Content.password        = fa.fm.E();
            resp.Content.for_username    = fa.fm.E();
            resp.Content.newpassword     = fa.fm.E();
            resp.Content.authstatus      = fa.fm.bL();
            resp.Content.securesessionid = secureSessionId;
            // userinfo_json holds the backend record serialized by ToJSONString, so it may include
            // password_hash if that method serializes it.
            resp.Content.userinfo_json   = userInfoJson;
            resp.Content.groupinfo_json  = groupInfoJson;
            await http.Response.WriteAsync(resp.ToStringJSON(), ct);
        }

    } 
}
