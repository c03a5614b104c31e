namespace SolvaRia.TspRegistryService.Model;

/// <summary>
/// One registration in the RegistrationCache: the app that asked (as in RegistrationRequest) and
/// the line it was given (as in RegistrationResponse).
/// </summary>
public class CachedRegistration
{
    public string AppId { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string WindowsUserName { get; set; } = string.Empty;
    public string TapiLineName { get; set; } = string.Empty;
    public int PermanentLineId { get; set; }
}
