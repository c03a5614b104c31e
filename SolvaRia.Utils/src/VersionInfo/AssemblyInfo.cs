using System.Reflection;
using SolvaRia.Utils.VersionInfo;

// The assembly carries the version of BuildCnt instead of the SDK's 1.0.0.0.
[assembly: AssemblyVersion(BuildCnt.ASSEMBLY_VERSION)]
[assembly: AssemblyFileVersion(BuildCnt.ASSEMBLY_VERSION)]
[assembly: AssemblyInformationalVersion(BuildCnt.ASSEMBLY_VERSION)]
[assembly: AssemblyCompany(BuildCnt.ASSEMBLY_COMPANY)]
[assembly: AssemblyCopyright(BuildCnt.ASSEMBLY_COPYRIGHT)]
