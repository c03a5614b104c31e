using System.Runtime.InteropServices;

namespace SolvaRia.Utils.Utils;

public static class RdpUtils
{
    /// <summary>
    /// Passed to GetSystemMetrics to ask whether the process runs in a remote session.
    /// </summary>
    private const int SM_REMOTESESSION = 0x1000;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// True in a Windows remote (terminal server) session. Never throws: where it cannot be asked,
    /// the answer is false.
    /// </summary>
    public static bool IsRunningOnTerminalServer()
    {
        try
        {
            return OperatingSystem.IsWindows() && GetSystemMetrics(SM_REMOTESESSION) != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
