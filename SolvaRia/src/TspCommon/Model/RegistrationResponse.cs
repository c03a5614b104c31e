/*
 * Carries the reply to a registration: a TAPI line name, a permanent line id, a numeric result and
 * a message. The state constructor writes the RegistrationState into ResultMessage as
 * "registered", "updated" or "unregistered". ParseRegistrationResponse reads that message back
 * through the private constructor, so the state crosses XML only as that text. The error
 * constructor leaves RegistrationState at its default, Unregistered.
 */
using System.Xml;

namespace SolvaRia.TspCommon.Model;

public class RegistrationResponse
{
    public string TapiLineName;
    public int PermanentLineId;
    public string ResultMessage;
    public int Result;
    public RegistrationState RegistrationState;

    private const string ResultRegistered = "registered";
    private const string ResultUnRegistered = "unregistered";
    private const string ResultUpdated = "updated";

    public RegistrationResponse(string tapiLineName, int permanentLineId, RegistrationState registrationState)
    {
        TapiLineName = tapiLineName;
        PermanentLineId = permanentLineId;
        RegistrationState = registrationState;

        // A result of 0 marks success. The parse fallback uses -1.
        Result = 0;
        ResultMessage = ToString(registrationState);
    }

    public RegistrationResponse(int result, string resultMessage)
    {
        TapiLineName = String.Empty;
        PermanentLineId = 0;
        Result = result;
        ResultMessage = resultMessage;
    }

    private RegistrationResponse(string tapiLineName, int permanentLineId, int result, string resultMessage)
    {
        TapiLineName = tapiLineName;
        PermanentLineId = permanentLineId;
        // The state is derived from the message text, so any error message maps to Unregistered.
        RegistrationState = RegistrationStateFromString(resultMessage);
        Result = result;
        ResultMessage = resultMessage;
    }

    public static RegistrationResponse ParseRegistrationResponse(XmlNode commandNode)
    {
        try
        {
            var tapiLineName = commandNode.Attributes?["tapiLineName"]?.Value ?? string.Empty;
            if (!int.TryParse(commandNode.Attributes?["permanentLineId"]?.Value ?? string.Empty, out var permanentLineId))
            {
                permanentLineId = 0;
            }
            var resultMessage = commandNode.Attributes?["resultMessage"]?.Value ?? String.Empty;
            // A missing or non-numeric result becomes 0, which reads the same as success.
            if (!int.TryParse(commandNode.Attributes?["result"]?.Value ?? string.Empty, out var result))
            {
                result = 0;
            }
            return new RegistrationResponse(tapiLineName, permanentLineId, result, resultMessage);
        }
        catch (Exception e)
        {
            // The exception text becomes ResultMessage, with result -1.
            return new RegistrationResponse(-1, e.Message);
        }
    }

    /// <summary>
    /// Every value other than Registered and Updated, including undefined enum values, becomes
    /// "unregistered".
    /// </summary>
    private static string ToString(RegistrationState registrationState)
    {
        return registrationState switch
        {
            RegistrationState.Registered => ResultRegistered,
            RegistrationState.Updated => ResultUpdated,
            _ => ResultUnRegistered
        };
    }

    /// <summary>
    /// Only an exact, case-sensitive match counts. For example, "Registered" with a capital R maps
    /// to Unregistered.
    /// </summary>
    private static RegistrationState RegistrationStateFromString(string registrationState)
    {
        return registrationState switch
        {
            ResultRegistered => RegistrationState.Registered,
            ResultUpdated => RegistrationState.Updated,
            _ => RegistrationState.Unregistered
        };
    }
}
