using System.Runtime.InteropServices;
namespace SolvaRia.TspCommon;

/// <summary>
/// Zusammentragen mir nativen Windows-Funktionen
/// </summary>
public static class NativeUtils
{
    /// <summary>
    /// Passed to IsOS to ask whether any server edition of Windows is running.
    /// </summary>
    private const int OS_ANYSERVER = 29;

    /// <summary>
    /// IsOS is exported from shlwapi.dll by ordinal only, so the entry point is given as "#437"
    /// rather than a name.
    /// </summary>
    [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
    private static extern bool IsOS(int os);

    /// <summary>
    /// Windows Server, z.B. um einen unterschiedlichen Pfad der TSP-Datei zu bestimmen
    /// </summary>
    /// <returns></returns>
    public static bool IsWindowsServer()
    {
        // Any failure to load or call the native function is treated as "not a server".
        try
        {
            return IsOS(OS_ANYSERVER);
        }
        catch (Exception)
        {
            // ignored
        }

        return false;
    }
}
