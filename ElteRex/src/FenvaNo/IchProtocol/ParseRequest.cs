/*
 * Bundles the parsed request, its body and several strings into one value; because it is a struct,
 * each assignment copies it.
 */
using FenvaNo.BodyHandler;
using Microsoft.AspNetCore.Http;
using Serilog;
using FenvaNo.Extensions;
using System.Text.Json;

namespace FenvaNo.IchProtocol;

public struct IchReqHandlerArgs
{
    public IchRequest ichReq;
    public VariantBody body;
    public string pageName;
    public string optUrlParams;
    public string responseString;
    public string sfunc;
}
