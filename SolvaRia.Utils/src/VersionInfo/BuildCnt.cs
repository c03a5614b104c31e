namespace SolvaRia.Utils.VersionInfo;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// The suppressions keep the upper-case, underscored names and the never-instantiated struct free
/// of analyzer warnings.
/// </summary>
[SuppressMessage("Class", "CA1812:Avoid uninstantiated internal classes", Justification = "Generated")]
[SuppressMessage("Constant Naming", "SA1311:Static readonly fields should begin with upper-case letter", Justification = "Generated")]
[SuppressMessage("Field Naming", "SA1310:Field names should not contain underscore", Justification = "Generated")]
internal struct BuildCnt
{
    internal const string ASSEMBLY_VERSION   = "1.0.0.81";
    internal const string ASSEMBLY_COMPANY   = "Example Company";
    internal const string ASSEMBLY_COPYRIGHT = "Example Company";
}
