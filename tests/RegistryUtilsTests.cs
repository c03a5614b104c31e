using SolvaRia.TspCommon;

namespace SolvaRia.Tests;

/// <summary>
/// Through the registry stand-in of stubs/, in a root folder of their own.
/// </summary>
public class RegistryUtilsTests
{
    private static string NewRegistryRoot(bool withServiceKey)
    {
        var root = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid());
        Directory.CreateDirectory(withServiceKey ? Path.Combine(root, "HKEY_LOCAL_MACHINE", "SOFTWARE", "SolvaRia", "TspRegistryService") : root);
        Environment.SetEnvironmentVariable("REGISTRY_STUB_ROOT", root);

        return root;
    }

    [Fact]
    public void SettingsAreWrittenAndReadBack()
    {
        NewRegistryRoot(withServiceKey: true);

        RegistryUtils.WriteTcpPortToRegistry(51234);
        RegistryUtils.WriteRunningStateToRegistry(1);
        RegistryUtils.WriteLogLevelToRegistry(4);

        Assert.Equal((51234, 1, 4), (RegistryUtils.GetTcpPortFromRegistry(), RegistryUtils.GetRunningStateFromRegistry(), RegistryUtils.GetLogLevelFromRegistry()));
    }

    [Fact]
    public void WithoutTheKeyNothingIsWrittenAndReadsGiveZero()
    {
        var root = NewRegistryRoot(withServiceKey: false);

        RegistryUtils.WriteTcpPortToRegistry(51234);

        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        Assert.Equal(0, RegistryUtils.GetTcpPortFromRegistry());
    }
}
