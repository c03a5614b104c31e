/*
 * Reads and writes three DWORD values (TCP port, running flag, log level) under the service key in
 * the 64-bit view of HKEY_LOCAL_MACHINE. Each public pair only passes a value name to two shared
 * helpers. Both helpers swallow every exception: a failed write is only logged, and a failed read
 * returns 0. Callers therefore cannot tell a stored 0 from an absent value or key.
 */
using Microsoft.Win32;
using static SolvaRia.Utils.Utils.NLogConfigurator;
using Logger = NLog.Logger;

namespace SolvaRia.TspCommon;

public static class RegistryUtils
{
    private static readonly Logger Logger = GetLogger4CurrentClass();

    public static void WriteTcpPortToRegistry(int tcpPortForTapiListener)
    {
        WriteIntToRegistry(CommonConstants.SoftwareRegistryValueNameTcpPort, tcpPortForTapiListener);
    }

    public static int GetTcpPortFromRegistry()
    {
        return GetIntFromRegistry(CommonConstants.SoftwareRegistryValueNameTcpPort);
    }

    public static void WriteRunningStateToRegistry(int upAndRunning)
    {
        WriteIntToRegistry(CommonConstants.SoftwareRegistryValueNameUpAndRunning, upAndRunning);
    }

    public static int GetRunningStateFromRegistry()
    {
        return GetIntFromRegistry(CommonConstants.SoftwareRegistryValueNameUpAndRunning);
    }

    public static void WriteLogLevelToRegistry(int logLevel)
    {
        WriteIntToRegistry(CommonConstants.SoftwareRegistryValueNameLogLevel, logLevel);
    }

    public static int GetLogLevelFromRegistry()
    {
        return GetIntFromRegistry(CommonConstants.SoftwareRegistryValueNameLogLevel);
    }

    private static void WriteIntToRegistry(string valueName, int intValue)
    {
        Logger.Trace($"Port {intValue}");
        try
        {
            RegistryKey? regKeyLocalMachine;
            try
            {
                // Registry64 forces the 64-bit view even when the process runs as 32-bit, so both
                // sides see the same key.
                regKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            catch (Exception)
            {
                // A failure to open the base key returns without logging anything.
                return;
            }

            if (regKeyLocalMachine == null) return;
            // This using disposes the base key when the method exits.
            using var localMachineKey = regKeyLocalMachine;

            // Opened writable, and never created. A null result means the key does not exist.
            using var key = regKeyLocalMachine.OpenSubKey(CommonConstants.SoftwareRegistryPath, true);
            if (key == null)
            {
                Logger.Warn($"Cannot open {CommonConstants.SoftwareRegistryPath} with write access.");
                return;
            }

            // The value is written as DWORD so that GetIntFromRegistry can unbox it as an int.
            key.SetValue(valueName, intValue, RegistryValueKind.DWord);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    private static int GetIntFromRegistry(string valueName)
    {
        try
        {
            using var regKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var readKey = regKeyLocalMachine.OpenSubKey(CommonConstants.SoftwareRegistryPath);
            // A missing value yields the default 0. A value stored as a non-DWORD type makes the
            // cast throw, and the catch below turns that into 0.
            if (readKey != null) return (int)readKey.GetValue(valueName, 0)!;

            Logger.Warn($"Cannot open {CommonConstants.SoftwareRegistryPath} with read access.");
            return 0;
        }
        catch (Exception e)
        {
            Logger.Error(e);
            return 0;
        }
    }
}
