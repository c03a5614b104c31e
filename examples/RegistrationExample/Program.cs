/*
 * The callers' part of the libraries: a listener as the registry service runs it, and a client as
 * the service provider runs it, in one process.
 * Usage: RegistrationExample [--tracking-host HOST:PORT --tracking-key KEY] APP_ID...
 */
using System.Collections.Concurrent;
using System.Text;
using System.Xml;
using SolvaRia.TspCommon;
using SolvaRia.TspCommon.Model;
using SolvaRia.TspRegistryService.Model;
using SolvaRia.Utils.Utils;

var appIds = args.ToList();
// Tracking options count only as the first four arguments, in exactly this order. In any other
// arrangement they stay among the app ids, tracking stays off, and every Track call returns an
// empty string and sends nothing.
if (appIds.Count > 3 && appIds[0] == "--tracking-host" && appIds[2] == "--tracking-key")
{
    Tracking.InitTracking(new TrackingContext { TrackingHostDnsName = appIds[1], ApiKey = appIds[3], ProjectId = "1", AppVersion = "example" });
    appIds.RemoveRange(0, 4);
}

using var listener = new RegistryListener();
// The port stored in the registry is read here, before WriteTcpPortToRegistry below replaces it
// with the port the listener actually took.
var listenerPort = await listener.ListenAsync(CommonConstants.TcpStartPort, CommonConstants.TcpEndPort, RegistryUtils.GetTcpPortFromRegistry());
// The client finds the service only through the registry: it reads this port back below instead of
// being handed listenerPort.
RegistryUtils.WriteTcpPortToRegistry(listenerPort);
RegistryUtils.WriteRunningStateToRegistry(1);
Console.WriteLine($"Listening on port {listenerPort}");

using var client = new RegistrationClient();
var servicePort = RegistryUtils.GetTcpPortFromRegistry();
await client.ConnectAsync(servicePort);

// Request ids start at 1 and follow the order of the arguments, so for a1 a2, a1 goes out as
// request 1 and a2 as request 2. Register waits for each reply before the next request is sent.
for (var requestId = 1; requestId <= appIds.Count; requestId++)
{
    var appId = appIds[requestId - 1];
    // A reply that is missing after ten seconds arrives as an empty timeout element, and that
    // element still goes to the parser.
    var response = RegistrationResponse.ParseRegistrationResponse(client.Register(appId, servicePort, requestId));
    Console.WriteLine($"{appId}: {response.ResultMessage} (result {response.Result}), line '{response.TapiLineName}', id {response.PermanentLineId}");
}

// This runs before the using declarations dispose the client and the listener at the end of the
// program.
RegistryUtils.WriteRunningStateToRegistry(0);

/// <summary>
/// The registry service's side: answers each registration request from its cache.
/// </summary>
internal sealed class RegistryListener() : TcpLink(Encoding.UTF8)
{
    private readonly RegistrationCache _cache = new();

    protected override void OnXmlRequestReceived(XmlNode requestContent, int remotePort, int requestId)
    {
        var request = RegistrationRequest.ParseRegistrationRequest(requestContent);
        var cached = _cache.Find(registration => registration.AppId == request.AppId);
        var state = cached == null ? RegistrationState.Registered : RegistrationState.Updated;
        if (cached == null)
        {
            // The new id is the entry count plus one. Nothing is ever removed from this cache, so
            // the ids run 1, 2, 3 without gaps.
            var lineId = _cache.Items.Length + 1;
            cached = new CachedRegistration
                     {
                         AppId = request.AppId,
                         AppName = request.AppName,
                         WindowsUserName = request.WindowsUserName,
                         PermanentLineId = lineId,
                         TapiLineName = $"SolvaRia Line {lineId}"
                     };
            _cache.Add(cached);
        }

        // This call sends nothing unless the command-line options switched tracking on.
        Tracking.TrackEvent("Registration", "AppId", request.AppId);

        var response = new RegistrationResponse(cached.TapiLineName, cached.PermanentLineId, state);
        // The reply is built as attributes on a fresh element, and they are the four attributes
        // that ParseRegistrationResponse reads.
        var reply = new XmlDocument().CreateElement("registrationResponse");
        AddXmlNodeAttribute(reply, "tapiLineName", response.TapiLineName);
        AddXmlNodeAttribute(reply, "permanentLineId", response.PermanentLineId.ToString());
        AddXmlNodeAttribute(reply, "result", response.Result.ToString());
        AddXmlNodeAttribute(reply, "resultMessage", response.ResultMessage);
        SendResponse(reply, remotePort, requestId);
    }

    protected override void OnPeerConnected(int remotePort) => Console.WriteLine($"Client connected from port {remotePort}");
    protected override void OnPeerDisconnected(int remotePort) => Console.WriteLine($"Client on port {remotePort} disconnected");
    protected override void OnXmlEventReceived(XmlNode eventContent, int remotePort, int eventId) { }
    protected override void OnXmlResponseReceived(XmlNode responseContent, int remotePort, int responseId) { }
}

/// <summary>
/// The service provider's side: sends a registration request and waits for its reply.
/// </summary>
internal sealed class RegistrationClient() : TcpLink(Encoding.UTF8)
{
    /// <summary>
    /// Replies wait here in arrival order. OnXmlResponseReceived adds each one, and Register takes
    /// them.
    /// </summary>
    private readonly BlockingCollection<XmlNode> _responses = [];

    public XmlNode Register(string appId, int servicePort, int requestId)
    {
        var request = new XmlDocument().CreateElement("registrationRequest");
        AddXmlNodeAttribute(request, "appId", appId);
        // The example has no separate display name, so the app id is sent as the name too.
        AddXmlNodeAttribute(request, "appName", appId);
        AddXmlNodeAttribute(request, "windowsUserName", Environment.UserName);
        SendRequest(request, servicePort, requestId);

        // The fallback element comes from the request's own document and carries none of the reply
        // attributes.
        return _responses.TryTake(out var response, TimeSpan.FromSeconds(10)) ? response : request.OwnerDocument.CreateElement("timeout");
    }

    /// <summary>
    /// The response id is ignored: Register simply takes whichever reply comes next.
    /// </summary>
    protected override void OnXmlResponseReceived(XmlNode responseContent, int remotePort, int responseId) => _responses.Add(responseContent);
    protected override void OnPeerConnected(int remotePort) { }
    protected override void OnPeerDisconnected(int remotePort) { }
    protected override void OnXmlRequestReceived(XmlNode requestContent, int remotePort, int requestId) { }
    protected override void OnXmlEventReceived(XmlNode eventContent, int remotePort, int eventId) { }
}
