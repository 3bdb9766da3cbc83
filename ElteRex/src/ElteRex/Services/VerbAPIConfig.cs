/*
 * Maps request verbs to their API handlers. Lookup ignores case, so "MakePwdHash" and
 * "makepwdhash" reach the same delegate.
 */
using System;
using System.Collections.Generic;
using FenvaNo.Services;
using System.Text.Json;

namespace ElteRex.Services
{
    public static class VerbAPIConfig
    {
        /// <summary>
        /// connectserver and status share StatusQuery.API, while makepwdhash and makepwdhashstd go
        /// to separate handlers.
        /// </summary>
        public static readonly Dictionary<string, VerbApiDelegate> VerbToApiMap =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["connectserver"] = StatusQuery.API,
                ["status"] = StatusQuery.API,
                ["authenticateuser"] = Authenticate.API,
                ["changedevicepassword"] = ChangePwd.API,
                ["makepwdhash"] = MakePwdHash.API,
                ["makepwdhashstd"] = MakePwdHashStd.API,
                ["getconfiginputs"] = DecryptCfg.API,
                ["getsaxdinputs"] = DecryptSaxd.API,
                ["getcsfinputs"] = DecryptCsf.API,
                ["getstate"] = SessionState.API,
            };

        /// <summary>
        /// Returns null for an unknown verb instead of throwing, and VerbAPIMapper turns that null
        /// into a bad-request reply.
        /// </summary>
        public static VerbApiDelegate GetApiHandler(string verb)
        {
            if (!VerbToApiMap.TryGetValue(verb, out VerbApiDelegate apiMethod))
            {
                return null;
            }
            return apiMethod;
        }
    }
}
