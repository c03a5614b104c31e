using System.Reflection;
using SolvaRia.VersionInfo;

// The assembly carries the version of BuildCnt instead of the SDK's 1.0.0.0.
[assembly: AssemblyVersion(BuildCnt.ASSEMBLY_VERSION)]
[assembly: AssemblyFileVersion(BuildCnt.ASSEMBLY_VERSION)]
[assembly: AssemblyInformationalVersion(BuildCnt.ASSEMBLY_VERSION + BuildCnt.GIT_HASHSUFFIX)]
