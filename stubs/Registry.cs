/*
 * Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), compiled into SolvaRia.TspCommon
 * only when the build is not on Windows. It holds just what RegistryUtils calls. Keys are folders
 * and values are files under the folder that REGISTRY_STUB_ROOT names (default ~/.registry-stub):
 * HKEY_LOCAL_MACHINE\SOFTWARE\SolvaRia is <root>/HKEY_LOCAL_MACHINE/SOFTWARE/SolvaRia. As on
 * Windows, a key exists only once its folder does, and a DWORD value reads back as an int.
 */
namespace Microsoft.Win32;

internal enum RegistryHive
{
    LocalMachine
}

internal enum RegistryView
{
    Registry64
}

internal enum RegistryValueKind
{
    DWord
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _path;
    private readonly bool _writable;

    private RegistryKey(string path, bool writable)
    {
        _path = path;
        _writable = writable;
    }

    /// <summary>
    /// LocalMachine is the only hive, and the 64-bit view the only view.
    /// </summary>
    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var root = Environment.GetEnvironmentVariable("REGISTRY_STUB_ROOT")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry-stub");

        return new RegistryKey(Path.Combine(root, "HKEY_LOCAL_MACHINE"), false);
    }

    /// <summary>
    /// Null when the key does not exist.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Path.Combine([_path, .. name.Split('\\')]);

        return Directory.Exists(path) ? new RegistryKey(path, writable) : null;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        if (!_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }

        File.WriteAllText(Path.Combine(_path, name), Convert.ToInt32(value).ToString());
    }

    public object? GetValue(string name, object? defaultValue)
    {
        var path = Path.Combine(_path, name);

        return File.Exists(path) ? int.Parse(File.ReadAllText(path)) : defaultValue;
    }

    /// <summary>
    /// A key here is only a folder path, so there is no handle to release.
    /// </summary>
    public void Dispose()
    {
    }
}
