using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Norvinia.Diagnostics;

namespace Norvinia.Protocol
{
  /// <summary>
  /// A simple object factory for generating specific protocol instances
  /// </summary>
  public static class ProtocolFactory
  {
    /// <summary>
    /// This is a wrapper for calling the protocol constructor.
    /// The protocol parameters have to be parsed
    /// into a dictionary of name:value pairs in order to be passed down...
    /// (they are very different between the actual protocols used).
    /// </summary>
    /// <param name="parameters"></param>
    /// <returns></returns>
    private static Dictionary<string, string> getParameters(string parameters)
    {
      Regex paramRegex = new Regex(@"(?<name>[a-z|A-Z]+)=(?<value>[a-z|A-Z|0-9]+),?");
      Dictionary<string, string> parameterDict = new Dictionary<string, string>();

      for (Match a = paramRegex.Match(parameters); a.Success; a = a.NextMatch())
      {
        parameterDict.Add(a.Groups["name"].Value, a.Groups["value"].Value);
      }
      return parameterDict;
    }

    /// <summary>
    /// This is the central repository to which all the "protocol strings" should
    /// be registered and from which actual protocols are constructed and handed
    /// back to the caller. This method is discovering all the known protocol
    /// strings from a parameter string and separates those. 
    /// </summary>
    /// <param name="protocol">A protocol definition similar to "norvinia_nmsg1p2:" </param>
    /// <returns></returns>
    public static IProtocol GetProtocol(string protocol)
    {
      Regex protRegex = new Regex(@"^(?<protocol>transp|norvinia_nmsg1p2|nmsg1p2|textprotocol):(?<protocolparams>.*)$",
        RegexOptions.IgnoreCase);
      Match m = protRegex.Match(protocol);

      if (m.Success)
      {
        Dictionary<string, string> protocolParams = getParameters(m.Groups["protocolparams"].Value);

        //Normalize the protocol name:
        String protocolName = m.Groups["protocol"].Value.ToLower();
        if (protocolName == "nmsg1p2") protocolName = "norvinia_nmsg1p2";

        switch (protocolName)
        {
          case ProtocolTransparent.TransparentProtocolName: return new ProtocolTransparent(protocolParams);
          case "norvinia_nmsg1p2": return new ProtocolNMS(protocolParams);
          case TextProtocol.TextProtocolName: return new TextProtocol(protocolParams);
          default:
            Norvinia.Diagnostics.Trace.Error("ProtocolFactory.GetProtocol: Unsupported protocol " + m.Groups["protocol"].Value);
            throw new Exception("Not supported protocol:" + m.Groups["protocol"].Value);
        }
      }
      else
      {
        Norvinia.Diagnostics.Trace.Error("ProtocolFactory.GetProtocol: Improper protocol string " + protocol);
        throw new Exception("Improper protocol string: '" + protocol + "'");
      }
    }
  }
}
