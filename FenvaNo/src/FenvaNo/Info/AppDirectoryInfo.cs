/*
 * Holds the common application data, current and base directory paths.
 */
namespace FenvaNo.Info;

public class AppDirectoryInfo
{
    public string CommAppData { get; set; }
    public string Cwd { get; set; }
    public string BaseDirectory { get; set; }
}
