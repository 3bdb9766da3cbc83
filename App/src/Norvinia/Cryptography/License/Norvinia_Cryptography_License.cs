namespace Norvinia.Cryptography.License {
  /// <summary>
  /// General delegate definition for redirecting of (standard) output.
  /// </summary>
  /// <param name="isError">Stream is set to "error" (true), or "output" (false).</param>
  /// <param name="s">Data from stream.</param>
  public delegate void StdOutputHandler(bool isError, string s);
}
