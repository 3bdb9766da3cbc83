namespace Norvinia.Data.Nms1 {
  /// <summary>
  /// Access level of a request.
  /// </summary>
  public enum AccessLevel {
    /// <summary>
    /// User is default level. This is lowest security level.
    /// </summary>
    User = 1,
    /// <summary>
    /// Maintenance level can be used for operational authorization.
    /// </summary>
    Maintenance = 5,
    /// <summary>
    /// Factory level is highest level.
    /// </summary>
    Factory = 9
  }

  /// <summary>
  /// Every field is a string, so a default instance holds null in each, and versions and
  /// modification times stay unparsed text.
  /// </summary>
  public struct DataFileInfo {
    public string FileName;
    public string DeviceName;
    public string FormatVersion;
    public string FormatModTime;
    public string ContentVersion;
    public string ContentModTime;
  }
}
