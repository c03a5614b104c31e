namespace SolvaRia.VersionInfo;
#pragma warning disable CS0436 // Typ "BuildCnt" ist in Konflikt mit dem importierten Typ...
// THIS FILE IS GENERATED AT BUILD TIME, DO NOT MODIFY
internal struct BuildCnt
{
    /// <summary>
    /// Regenerated on every build, so manual edits are lost.
    /// </summary>
    internal const string ASSEMBLY_VERSION = "1.0.0.57";
    internal const string GIT_HASHSUFFIX = "";
}
#pragma warning restore CS0436
