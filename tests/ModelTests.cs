/*
 * Checks the registration model types against XML. It covers a request's fields read from
 * attributes, a success reply written as attributes and parsed back, and the error constructor
 * together with the state taken from resultMessage. It also covers the cache's lookup and its
 * XmlSerializer round trip. Each test builds its input with Element, which loads the text into a
 * fresh XmlDocument and returns the root element, so no test touches a socket or the registry.
 */
using System.Xml;
using System.Xml.Serialization;
using SolvaRia.TspCommon.Model;
using SolvaRia.TspRegistryService.Model;
using SolvaRia.Utils.Utils;

namespace SolvaRia.Tests;

public class ModelTests
{
    private static XmlElement Element(string xml)
    {
        var document = new XmlDocument();
        document.LoadXml(xml);

        return document.DocumentElement!;
    }

    [Fact]
    public void RegistrationRequestTakesItsFieldsFromTheAttributes()
    {
        var request = RegistrationRequest.ParseRegistrationRequest(Element(
            "<register appId='a1' appName='Dialer' windowsUserName='bob' tcpPort='51001' clientConnected='True' sipConnected='yes'/>"));

        // The element's name, here register, plays no part; only its attributes are read.
        Assert.Equal(("a1", "Dialer", "bob", 51001), (request.AppId, request.AppName, request.WindowsUserName, request.TcpPort));
        Assert.True(request.ClientConnected);
        // The flag 'True' reads as true, while 'yes' reads as false.
        Assert.False(request.SipConnected);
        // A tcpPort that does not parse, such as 51x, gives 0, and so does a missing one; neither
        // case throws.
        Assert.Equal(0, RegistrationRequest.ParseRegistrationRequest(Element("<register tcpPort='51x'/>")).TcpPort);
        Assert.Equal(0, RegistrationRequest.ParseRegistrationRequest(Element("<register/>")).TcpPort);
    }

    [Fact]
    public void SuccessReplyWrittenAsAttributesParsesBackWithItsState()
    {
        var reply = new RegistrationResponse("Line 7", 7, RegistrationState.Updated);
        var element = Element("<reply/>");
        TcpLink.AddXmlNodeAttribute(element, "tapiLineName", reply.TapiLineName);
        TcpLink.AddXmlNodeAttribute(element, "permanentLineId", reply.PermanentLineId.ToString());
        // These are the same four attributes the example's listener writes, so this test checks
        // the format that crosses the wire.
        TcpLink.AddXmlNodeAttribute(element, "result", reply.Result.ToString());
        TcpLink.AddXmlNodeAttribute(element, "resultMessage", reply.ResultMessage);

        var parsed = RegistrationResponse.ParseRegistrationResponse(element);

        // A success reply carries Result 0, and its state Updated becomes the text "updated",
        // which parses back to the same state.
        Assert.Equal(("Line 7", 7, 0, "updated", RegistrationState.Updated),
                     (parsed.TapiLineName, parsed.PermanentLineId, parsed.Result, parsed.ResultMessage, parsed.RegistrationState));
    }

    [Fact]
    public void ErrorReplyAndStateTextMatchedExactly()
    {
        // The error constructor leaves the line name empty and the state Unregistered.
        var error = new RegistrationResponse(5, "no line free");
        Assert.Equal((5, "no line free", "", RegistrationState.Unregistered),
                     (error.Result, error.ResultMessage, error.TapiLineName, error.RegistrationState));

        // The state is matched against resultMessage case-sensitively. 'registered' gives
        // Registered, but 'Registered' falls back to Unregistered.
        Assert.Equal(RegistrationState.Registered,
                     RegistrationResponse.ParseRegistrationResponse(Element("<reply resultMessage='registered'/>")).RegistrationState);
        Assert.Equal(RegistrationState.Unregistered,
                     RegistrationResponse.ParseRegistrationResponse(Element("<reply resultMessage='Registered'/>")).RegistrationState);
    }

    [Fact]
    public void CacheFindsAddedRegistrationsAndSurvivesAnXmlRoundTrip()
    {
        var cache = new RegistrationCache();
        cache.Add(new CachedRegistration { AppId = "a1", AppName = "Dialer", WindowsUserName = "bob", TapiLineName = "Line 1", PermanentLineId = 1 });
        cache.Add(new CachedRegistration { AppId = "a2", AppName = "Fax", WindowsUserName = "eve", TapiLineName = "Line 2", PermanentLineId = 2 });

        Assert.Equal("Line 2", cache.Find(registration => registration.AppId == "a2").TapiLineName);
        // Find gives null when no entry matches, and the example's listener relies on this to tell
        // a new app from a known one.
        Assert.Null(cache.Find(registration => registration.AppId == "a3"));

        var serializer = new XmlSerializer(typeof(RegistrationCache));
        var writer = new StringWriter();
        serializer.Serialize(writer, cache);
        var copy = (RegistrationCache)serializer.Deserialize(new StringReader(writer.ToString()))!;

        // After the round trip, Items holds both entries, and every field of the second one
        // survives.
        var second = Assert.Single(copy.Items, registration => registration.AppId == "a2");
        Assert.Equal(2, copy.Items.Length);
        Assert.Equal(("Fax", "eve", "Line 2", 2), (second.AppName, second.WindowsUserName, second.TapiLineName, second.PermanentLineId));
    }
}
