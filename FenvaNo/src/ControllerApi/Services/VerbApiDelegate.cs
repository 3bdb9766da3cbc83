/*
 * Declares an async handler type whose single context argument binds through AsParameters.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using FenvaNo.Services;

namespace ControllerApi.Services
{
    public delegate Task VerbApiDelegate([AsParameters] ApiContext ctx);
}
