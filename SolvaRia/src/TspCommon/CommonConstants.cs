/*
 * Holds the fixed names, registry locations, setup identifiers and TCP port bounds shared by the
 * registry service, the TSP and its setup. RegistryUtils reads and writes the three
 * RegistryValueName constants below under SoftwareRegistryPath.
 */
namespace SolvaRia.TspCommon;

/// <summary>
/// Registrydaten, von Registryservice zu verwenden
/// </summary>
public static class CommonConstants
{
    public const string CompanyName = "Northwind Telephony";
    public const string CompanyNameShort = "SolvaRia";
    public const string RegistryServiceNameShort = "SolvaRia.TspRegistrySrv";
    public const string RegistryServiceFileName = "SolvaRia.TspRegistryService.exe";
    public const string ServiceName = "CYTEREN TAPI Registry Service";
    public const string ServiceUserAccount = "NT AUTHORITY\\LocalService";
    public const string InteractiveUserAccount = "NT AUTHORITY\\INTERACTIVE";
    /// <summary>
    /// This path is relative to HKEY_LOCAL_MACHINE. RegistryUtils opens it in the 64-bit registry
    /// view and never creates it, so setup must create the key first.
    /// </summary>
    public const string SoftwareRegistryPath = "SOFTWARE\\SolvaRia\\TspRegistryService";
    /// <summary>
    /// This value and the next two are stored as DWORD values under SoftwareRegistryPath.
    /// </summary>
    public const string SoftwareRegistryValueNameTcpPort = "RegistryServiceTcpPort";
    public const string SoftwareRegistryValueNameUpAndRunning = "UpAndRunning";
    public const string SoftwareRegistryValueNameLogLevel = "LogLevel";
    public const string TspFileName = "SolvaRia.Tsp.tsp";
    public const string SetupFileName = "SolvaRia.Tsp";
    public const string SetupDisplayName = "CYTEREN TSP";
    public const string UpgradeCode = "FBDBF2DE-2C79-4C82-BCC9-43C8AC1AE9E1";
    public const string FeatureTspName = "Tsp";
    public const string PropertyNameRequiredNetFrameworkFound = "REQUIRED_NET_FRAMEWORK_FOUND";
    public const string RequiredNetFramework = "10.0.5";
    public const string MessageRequiredNetFrameworkNotFound = ".NET Desktop Runtime 10.0.5 required";

    /// <summary>
    /// Lower and upper bound of the TCP port range, 51000 to 65000.
    /// </summary>
    public const int TcpStartPort = 51000;
    public const int TcpEndPort = 65000;
}
