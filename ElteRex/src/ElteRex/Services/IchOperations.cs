namespace ElteRex.Services
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Options;
    using Norvinia.Diagnostics;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using ElteRex.Proxy;
    using ElteRex.HashCalc;
    using ElteRex.IchMessages;
    using FenvaNo.Services;

    /// <summary>
    /// Make any hash operation
    /// </summary>
    public static class MakeAnyHash
    {
        
        /// <summary>
        /// Make common hash
        /// 
        /// Input
        ///      JSON object (body) is inherited from request
        ///      ICH protocol verb and verbattr are required into JSON body
        /// Output 
        ///      JSON string
        /// </summary>
        /// <param name="ctx">Current context</param>
        public static async Task Compute(
            [AsParameters] ApiContext ctx
        )
        {
            var httpContext = ctx.Http;
            var httpFactory = ctx.HttpClientFactory;
            var cfgAccessor = ctx.Cfg;
            var ct = ctx.Ct;

            //GetResponse body from request
            var body = httpContext.Items[Consts.NETCO_BACKEND_BODY] as JsonElement?;
            if (body == null)
            {
                var data = await ProxyUtil.GetJsonBody(httpContext, ct);
                body = data.Item2;
                if (body == null)
                {
                    await ProxyUtil.SendBadRequestResponse(httpContext, cfgAccessor, Consts.HASH_COMPUTATION_ERROR, ct);
                    return;
                }
            }

            var verb = httpContext.Items[Consts.NETCO_BACKEND] as string ?? Consts.VERB_UNDEFINED;
            bool usehash = string.Equals(verb, Consts.VERBATTR_USEHASH, StringComparison.OrdinalIgnoreCase);
            Trace.Info(Consts.DBG, $"MakeAnyHash: {verb} usehash={usehash}");


            // Headers

            var hdrs = ProxyUtil.GetNetcoHeaders(httpContext);


            // JSON body
            var username = body.Value.TryGetProperty("username", out var usernameProp) ? usernameProp.GetString() ?? "undefined" : "undefined";
            var password = body.Value.TryGetProperty("password", out var passwordProp) ? passwordProp.GetString() ?? "undefined" : "undefined";
            var salt     = body.Value.TryGetProperty("salt",     out var saltProp)     ? saltProp.GetString()     ?? "undefined" : "undefined";
            var ha       = body.Value.TryGetProperty("ha",       out var haProp)       ? haProp.GetString()       ?? "undefined" : "undefined";
            var hashLen  = body.Value.TryGetProperty("hashlength", out var hashLenProp) && hashLenProp.TryGetInt32(out int hlen) ? hlen : 0;

            Trace.Info(Consts.DBG, $"MakeAnyHash - {verb} from src_ip={hdrs.src} username={username} password_len={password.Length} hasLen={hashLen} usehash={usehash}");


            // Compress
            var hash = new CybeBexService(new IchInterface());
            var compressedStr = hash.MakeGenericHash(ha, salt, password, hashLen, usehash);
            Trace.Debug(Consts.DBG, Consts.COMPRESSED + compressedStr);


            // make answer
            httpContext.Response.StatusCode = 200;
            httpContext.Response.ContentType = Consts.APP_JSON;


            // Create JSON response
            var authFrame = new CybeBexAuthFrame();
            authFrame.Content.trnid   = body.Value.TryGetProperty("trnid",   out var trnidProp)   ? trnidProp.GetString()   ?? "undefined" : "undefined";
            authFrame.Content.verb    = verb;
            authFrame.Content.verbattr= body.Value.TryGetProperty("verbattr",out var verbattrProp)? verbattrProp.GetString()?? "undefined" : "undefined";
            authFrame.Content.status  = Consts.MSG_STATUS_OK;
            authFrame.Content.error   = "undefined";
            authFrame.Content.message = compressedStr;
            authFrame.Content.password = "undefined";
            authFrame.Content.ha = "undefined";
            authFrame.Content.salt = "undefined";
            authFrame.Content.hashlength = 0;
            authFrame.Content.authstatus = "undefined";
            authFrame.Content.securesessionid = "undefined";
            authFrame.Content.origin_ip = "undefined";
            authFrame.Content.servicename = "undefined";
            authFrame.Content.username = "undefined";
            authFrame.Content.for_username = "undefined";
            authFrame.Content.newpassword = "undefined";
            await httpContext.Response.WriteAsync(authFrame.ToStringJSON(), ct);
        }
    }


    /// <summary>
    /// Makes Password hash
    /// </summary>
    public static class MakePwdHash
    {

        /// <summary>
        /// Make Password in IchHash format
        /// 
        /// Input
        ///      JSON object (body) is inherited from request
        ///      Password, Hash, Salt, HashLength are required into JSON body
        /// Output 
        ///      JSON string
        /// </summary>
        /// <param name="ctx">Current context</param>
        public static async Task API(
            [AsParameters] ApiContext ctx
        )
        {
            ctx.Http.Items[Consts.BACK_ICH_VERB] = Consts.MAKE_PWDHASH;
            ctx.Http.Items[Consts.NETCO_BACKEND] = Consts.MAKE_PWDHASH;
            await MakeAnyHash.Compute(ctx);
        }
    }


    /// <summary>
    /// Make Password in StdHash format
    /// </summary>
    public static class MakePwdHashStd
    {
        /// <summary>
        /// Make Password in standard format
        /// 
        /// Input
        ///      JSON object (body) is inherited from request
        ///      Password is required into JSON body
        /// Output 
        ///      JSON string
        /// </summary>
        /// <param name="ctx">Current context</param>
        public static async Task API(
            [AsParameters] ApiContext ctx
        )
        {
            ctx.Http.Items[Consts.BACK_ICH_VERB] = Consts.VERBATTR_USEHASH;
            ctx.Http.Items[Consts.NETCO_BACKEND] = Consts.VERBATTR_USEHASH;
            await MakeAnyHash.Compute(ctx);
        }
    }


    /// <summary>
    /// Decrypt Config file
    /// </summary>
    public static class DecryptCfg
    {
        /// <summary>
        /// Decrypt config file
        /// 
        /// Input
        ///      ICH protocol file
        ///      
        /// Output 
        ///      JSON than contains file information
        /// </summary>
        /// <param name="ctx">Current context</param>
        public static async Task API(
            [AsParameters] ApiContext ctx
        )
        {
            ctx.Http.Items[Consts.NETCO_BACKEND] = Consts.MAKE_DECFILE;
            await DecryptFile.Decrypt(ctx);
        }
    }


    /// <summary>
    /// Decrypt Secure Netco Daemon file
    /// </summary>
    public static class DecryptSaxd
    {
        /// <summary>
        /// Decrypt Secure Netco Daemon file
        /// 
        /// Input
        ///      ICH protocol file
        ///      
        /// Output 
        ///      JSON than contains file information
        /// </summary>
        /// <param name="ctx">Current context</param>
        public static async Task API(
            [AsParameters] ApiContext ctx
        )
        {
            ctx.Http.Items[Consts.NETCO_BACKEND] = Consts.MAKE_SAXDFILE;
            await DecryptFile.Decrypt(ctx);
        }
    }


    /// <summary>
    /// Decrypt Secure Card File
    /// </summary>
    public static class DecryptCsf
    {

        /// <summary>
        /// Decrypt Secure Card File
        /// 
        /// Input
        ///      ICH protocol file
        ///      
        /// Output 
        ///      JSON than contains file information
        /// </summary>
        /// <param name="ctx">Current context</param>
        public static async Task API(
            [AsParameters] ApiContext ctx
        )
        {
            ctx.Http.Items[Consts.NETCO_BACKEND] = Consts.MAKE_CSFFILE;
            await DecryptFile.Decrypt(ctx);
        }
    }
}
