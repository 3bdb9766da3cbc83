/*
 * Empty marker class used as ApiContext's logger category type.
 */
namespace FenvaNo.Services;


public sealed class LogCat
{
}
