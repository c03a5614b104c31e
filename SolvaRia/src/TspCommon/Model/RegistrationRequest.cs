/*
 * Builds a registration request from the attributes of an XML command node. A missing or
 * unparsable attribute falls back to an empty string, false or port 0. Any exception yields an
 * all-default request, so the parse never throws.
 */
using System.Xml;
namespace SolvaRia.TspCommon.Model;

public class RegistrationRequest
{
    public string AppId = String.Empty;
    public string AppName = string.Empty;
    public string WindowsUserName = string.Empty;
    public int TcpPort;
    public bool ClientConnected;
    public bool SipConnected;

    public static RegistrationRequest ParseRegistrationRequest(XmlNode commandNode)
    {
        try
        {
            // A missing tcpPort becomes an empty string, which TryParse rejects. Both a missing
            // port and a value such as "abc" therefore give port 0.
            if (!int.TryParse(commandNode.Attributes?["tcpPort"]?.Value ?? string.Empty, out var tcpPort))
            {
                tcpPort = 0;
            }

            return new RegistrationRequest
            {
                AppId = commandNode.Attributes?["appId"]?.Value ?? string.Empty,
                AppName = commandNode.Attributes?["appName"]?.Value ?? string.Empty,
                WindowsUserName = commandNode.Attributes?["windowsUserName"]?.Value ?? string.Empty,
                ClientConnected = commandNode.GetBoolAttribute("clientConnected"),
                SipConnected = commandNode.GetBoolAttribute("sipConnected"),
                TcpPort = tcpPort
            };
        }
        catch (Exception)
        {
            return new RegistrationRequest();
        }
    }
}
