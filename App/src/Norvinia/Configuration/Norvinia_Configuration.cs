namespace Norvinia.Configuration
{
  /// <summary>
  /// Type of delegate used to notify registered objects about new information.
  /// </summary>
  /// <param name="data">Data of notification.</param>
  public delegate void InfoHandler(string data);

  /// <summary>
  /// IDENTICAL is pinned to 0 and the others take 1 to 5 by position, so inserting a member
  /// renumbers the rest.
  /// </summary>
  public enum VersionComparisionResult {
    IDENTICAL = 0,
    MAJOR_DIFFER,
    MINOR_DIFFER,
    REVISION_DIFFER,
    EXT_DIFFER,
    ERROR
  }

  public enum VersionCompatibility {
    COMPATIBLE,
    NOT_COMP_MAJOR,
    FIRST_IS_NEWER,
    FIRST_IS_OLDER,
    ERROR
  }
}
