using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using FenvaNo.IchProtocol;
namespace ElteRex.Services;

/// <summary>
/// Cada método GET/POST/… tiene esta firma:
/// ctx ⇒ (IchRequest, underlying Body, opPath, optUrlParams, responseString,sfunc)
/// </summary>
public delegate Task VerbApiDelegate(
    [AsParameters] FenvaNo.Services.ApiContext ctx   // ← combina base+variant+sfunc
);
