using System.Runtime.InteropServices;

namespace SolvaRia.Utils.Utils;

public static class NativeImports
{
    /// <summary>
    /// The machine's architecture, not the process's, so an x64 process emulated on Arm64 Windows
    /// also answers true.
    /// </summary>
    public static bool IsArm64()
    {
        return RuntimeInformation.OSArchitecture == Architecture.Arm64;
    }
}
