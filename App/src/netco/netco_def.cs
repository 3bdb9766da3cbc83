namespace netco {

  /// <summary>
  /// This is a struct, so it is copied when passed by value, and a responseString set on that copy
  /// never reaches the caller.
  /// </summary>
  public struct IchReqHandlerArgs {
    public IchRequest ichReq;
    /// <summary>
    /// HTTP VariantBody
    /// </summary>
    public VariantBody body;
    /// <summary>
    /// Requested page name
    /// </summary>
    public string pageName;
    public string optUrlParams;
    /// <summary>
    /// Response string to return
    /// </summary>
    public string responseString;
    /// <summary>
    /// Text description of Xsl tranformation function being used.
    /// </summary>
    public string sfunc;
  }
}
