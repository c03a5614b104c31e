/*
 * Lists the states a registration can report. RegistrationResponse sends each state as a lowercase
 * message string.
 */
namespace SolvaRia.TspCommon.Model;

public enum RegistrationState
{
    Unregistered = 0,
    Registered = 1,
    Updated = 2
}
