/*
 * Runs a loopback-only TCP endpoint that either listens on a port chosen from a range or connects
 * out to a local port, and exchanges XML messages framed as <msg><request|event|response
 * id="n">payload</...></msg>. Bytes from each peer are decoded with that peer's own decoder,
 * queued as text on the inherited queue, and parsed there into messages that go to the abstract
 * handlers a subclass implements. Peers live in one shared list keyed by remote port, which the
 * socket callbacks and the send path both lock. Sends reach no one until ListenAsync has accepted
 * a peer or ConnectAsync has connected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace SolvaRia.Utils.Utils;

/// <summary>
/// Base for both sides of a local XML link; a subclass supplies the five abstract handlers and
/// sends through SendRequest, SendEvent and SendResponse.
/// </summary>
public abstract class TcpLink : AsyncQueue<Func<Task>>
{
    #region Private Fields

    /// <summary>
    /// Port the listener is bound to, or 0 when no listener is open; Listen uses it to skip
    /// rebinding to the same port.
    /// </summary>
    private int _tcpListenerPort;
    /// <summary>
    /// Every accepted or outgoing peer, also used as the lock object guarding itself in the
    /// receive, remove and send paths.
    /// </summary>
    private readonly List<ConnectedTcpSocketParams> _connectedTcpSocketParams = [];
    /// <summary>
    /// Checked in each socket callback so that no work starts after Dispose.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Byte count asked of each BeginReceive call.
    /// </summary>
    internal const int MaxReceiveBuffer = 2048;
    /// <summary>
    /// Holds either the listening socket or the outgoing client socket, never both, since Listen
    /// and ConnectAsync each close the old one first.
    /// </summary>
    private Socket? _tcpSocket;
    /// <summary>
    /// Used for decoding received bytes and encoding sent strings, so both sides of a link must use
    /// the same encoding.
    /// </summary>
    private readonly Encoding _encoding;
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    #endregion Private Fields

    #region Xml Names

    /// <summary>
    /// Element names of the wire format; the parser and SendElement must agree on them.
    /// </summary>
    private const string MessageElementName = "msg";
    private const string RequestElementName = "request";
    private const string ResponseElementName = "response";
    private const string EventElementName = "event";
    private const string IdAttributeName = "id";

    #endregion Xml Names

    #region Protected Constructors

    /// <summary>
    /// The encoding is fixed for the lifetime of the link.
    /// </summary>
    protected TcpLink(Encoding encoding) : base(50)
    {
        _encoding = encoding;
    }

    #endregion Protected Constructors

    #region Public Methods

    /// <summary>
    /// Tries defaultPort first, then scans tcpStartPort..tcpEndPort inclusive; returns the bound
    /// port, or 0 when nothing could be bound.
    /// </summary>
    public async Task<int> ListenAsync(int tcpStartPort, int tcpEndPort, int defaultPort = 0)
    {
        try
        {
            // A defaultPort of 0 skips this shortcut rather than asking the OS for a port.
            if (defaultPort != 0 && Listen(defaultPort))
            {
                return defaultPort;
            }
        }
        catch (Exception exception)
        {
            Logger.Info(exception, $"Could not open default port {defaultPort}, scan port range {tcpStartPort} - {tcpEndPort}");
        }

        // Reserved port ranges are read once, outside the retry loop.
        var excludedPortSet = await GetExcludedPortsAsync("tcp");
        const int maxRetries = 10;

        // Retries exist because a port free in the snapshot can be taken by another process before
        // Bind; for example, with range 5000-5010, if 5001 is found free but Bind fails, the next
        // attempt scans from 5002.
        for (var retryCount = 0; retryCount < maxRetries; retryCount++)
        {
            try
            {
                var freeTcpPort = await FindFreeTcpPortAsync(tcpStartPort, tcpEndPort, excludedPortSet);

                if (freeTcpPort == 0)
                {
                    Logger.Warn("Exceeded port range -> do not open TCP binding -> TAPI will not work.");

                    return 0;
                }

                if (Listen(freeTcpPort))
                {
                    return freeTcpPort;
                }

                tcpStartPort = freeTcpPort + 1;

                if (tcpStartPort > tcpEndPort)
                {
                    Logger.Error("Exceeded port range -> do not open TCP port for listening -> TAPI will not work.");

                    return 0;
                }
            }
            catch (Exception)
            {
                // An unexpected exception stops the scan and falls through to the retry-exceeded
                // result of 0.
                break;
            }
        }

        Logger.Error("Exceeded retry count -> do not open TCP port for listening -> TAPI will not work.");

        return 0;
    }

    public async Task<int> ConnectAsync(int remotePort)
    {
        var result = 0;

        await Task.Run(() =>
        {
            try
            {
                // Closing first drops any listener and every tracked peer, so a link is either
                // listening or connected out, not both.
                CloseSocket();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }

            try
            {
                _tcpSocket = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp)
                             {
                                 DontFragment = false,
                                 NoDelay = true
                             };

                _tcpSocket.Connect("127.0.0.1", remotePort);
                // The peer is stored under the server's port passed in here, so sends to it must
                // use that same remotePort; OnPeerConnected is not raised for outgoing
                // connections.
                StoreConnectedSocketAndReceiveData(_tcpSocket, remotePort);
                Logger.Info($"Connected to TCP port {remotePort}");

                if (_tcpSocket.LocalEndPoint is IPEndPoint localPoint)
                {
                    result = localPoint.Port;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        });

        return result;
    }

    /// <summary>
    /// Reports the state of the current socket as last seen by the runtime; false when none is
    /// held.
    /// </summary>
    public bool IsConnected()
    {
        try
        {
            return _tcpSocket?.Connected ?? false;
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
        }

        return false;
    }

    #endregion Public Methods

    #region Protected Methods

    protected abstract void OnPeerConnected(int remotePort);

    protected abstract void OnPeerDisconnected(int remotePort);

    protected abstract void OnXmlRequestReceived(XmlNode requestContent, int remotePort, int requestId);

    protected abstract void OnXmlEventReceived(XmlNode eventContent, int remotePort, int eventId);

    protected abstract void OnXmlResponseReceived(XmlNode responseContent, int remotePort, int responseId);

    /// <summary>
    /// The id defaults to 0 and is written as the id attribute, which the other side hands to its
    /// handler.
    /// </summary>
    protected void SendRequest(XmlNode requestContent, int remotePort, int requestId = 0)
    {
        SendElement(RequestElementName, requestContent, remotePort, requestId);
    }

    protected void SendEvent(XmlNode eventContent, int remotePort, int eventId = 0)
    {
        SendElement(EventElementName, eventContent, remotePort, eventId);
    }

    protected void SendResponse(XmlNode responseContent, int remotePort, int responseId = 0)
    {
        SendElement(ResponseElementName, responseContent, remotePort, responseId);
    }

    #endregion Protected Methods

    #region Private Methods

    /// <summary>
    /// Binds a loopback listener and starts the accept loop; returns false on any failure, with the
    /// listener port reset to 0.
    /// </summary>
    private bool Listen(int port)
    {
        try
        {
            Logger.Trace($"{port}");

            // Asking for the port already listened on keeps the existing listener and its peers.
            if (port != 0 && port == _tcpListenerPort)
            {
                Logger.Trace("No change");

                return true;
            }

            // Reset before closing so a failure below leaves the link marked as not listening.
            _tcpListenerPort = 0;

            try
            {
                CloseSocket();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }

            _tcpSocket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Stream,
                ProtocolType.Tcp)
                         {
                             DontFragment = false,
                             NoDelay = true
                         };

            var endpoint = new IPEndPoint(IPAddress.Loopback, port);

            _tcpSocket.Bind(endpoint);

            // Port 0 lets the OS pick a port, so the real number is read back from the bound
            // endpoint.
            if (port == 0)
            {
                if (_tcpSocket.LocalEndPoint is IPEndPoint boundEndPoint)
                {
                    _tcpListenerPort = boundEndPoint.Port;
                }
            }
            else
            {
                _tcpListenerPort = port;
            }

            Logger.Info($"Bound to TCP port {_tcpListenerPort}");

            _tcpSocket.Listen(42);

            // The listening socket is passed as state so OnConnectionAttempt can finish and re-arm
            // on the same socket even if the field changes.
            _tcpSocket.BeginAccept(OnConnectionAttempt, _tcpSocket);
            return true;
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
            _tcpListenerPort = 0;
        }

        return false;
    }

    /// <summary>
    /// Closes the held socket and then every tracked peer; when no socket is held it returns before
    /// touching the peer list.
    /// </summary>
    private void CloseSocket()
    {
        _tcpListenerPort = 0;

        try
        {
            if (_tcpSocket == null)
            {
                return;
            }

            _tcpSocket.Close();
            _tcpSocket.Dispose();
            _tcpSocket = null;
            // Peers are closed without raising OnPeerDisconnected here.
            CloseAndRemoveAllConnectedSockets();
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
        }
    }

    /// <summary>
    /// Only the managed close runs on the disposing path; the base queue is disposed in both cases.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                CloseSocket();
            }

            _disposed = true;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Accept callback: finishes one accept, starts the next, and admits only loopback peers.
    /// </summary>
    private void OnConnectionAttempt(IAsyncResult asyncResult)
    {
        try
        {
            // After disposal the accept loop is not re-armed, which ends it.
            if (_disposed)
            {
                return;
            }

            if (asyncResult.AsyncState is not Socket acceptingSocket)
            {
                Logger.Trace("null socket -> done");

                return;
            }

            var connectedSocket = acceptingSocket.EndAccept(asyncResult);
            Logger.Debug("Incoming connection accepted");
            // Re-arming before handling the new socket keeps the listener accepting while this
            // peer is set up.
            acceptingSocket.BeginAccept(OnConnectionAttempt, acceptingSocket);

            if (connectedSocket.RemoteEndPoint is IPEndPoint endPoint)
            {
                // Non-loopback connections fall through to the Close below and are only logged.
                if (!endPoint.Address.Equals(IPAddress.Loopback))
                {
                    Logger.Warn($"Connection attempt from {endPoint.Address}:{endPoint.Port}");
                }
                else
                {
                    // Accepted peers are keyed by their own remote port, which is what the
                    // subclass must pass when replying.
                    StoreConnectedSocketAndReceiveData(connectedSocket, endPoint.Port);
                    OnPeerConnected(endPoint.Port);

                    return;
                }
            }

            connectedSocket.Close();
        }
        catch (ObjectDisposedException)
        {
            Logger.Warn("Socket disposed");
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
        }
    }

    /// <summary>
    /// Each peer gets a fresh decoder so partial characters of one peer never mix with another's
    /// bytes.
    /// </summary>
    private void StoreConnectedSocketAndReceiveData(Socket connectedSocket, int remotePort)
    {
        var connectedTcpSocketParams = new ConnectedTcpSocketParams(connectedSocket, remotePort) { Decoder = _encoding.GetDecoder() };

        lock (_connectedTcpSocketParams)
        {
            _connectedTcpSocketParams.Add(connectedTcpSocketParams);
        }

        // Starts this peer's receive chain, which re-arms itself after each chunk.
        ReceiveDataAsync(connectedTcpSocketParams);
    }

    /// <summary>
    /// Removal happens under the lock, but OnPeerDisconnected is called outside it so the subclass
    /// can send without holding it.
    /// </summary>
    private void RemoveConnectedSocket(ConnectedTcpSocketParams connectedTcpSocketParams)
    {
        lock (_connectedTcpSocketParams)
        {
            _connectedTcpSocketParams.Remove(connectedTcpSocketParams);
        }

        try
        {
            connectedTcpSocketParams.ConnectedSocket.Close();
        }
        catch (Exception)
        {
            // ignore
        }

        OnPeerDisconnected(connectedTcpSocketParams.RemotePort);
    }

    /// <summary>
    /// Runs under the lock so no send can use a peer while it is being closed.
    /// </summary>
    private void CloseAndRemoveAllConnectedSockets()
    {
        lock (_connectedTcpSocketParams)
        {
            foreach (var connectedTcpSocketParams in _connectedTcpSocketParams)
            {
                try
                {
                    connectedTcpSocketParams.ConnectedSocket.Close();
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            _connectedTcpSocketParams.Clear();
        }
    }

    /// <summary>
    /// Despite the name this only starts one BeginReceive; OnReceivedData continues the chain.
    /// </summary>
    private void ReceiveDataAsync(ConnectedTcpSocketParams connectedTcpSocketParams)
    {
        // The connection check runs before the disposed check, so a dead peer is still removed and
        // reported after disposal.
        if (!connectedTcpSocketParams.ConnectedSocket.Connected)
        {
            Logger.Trace("socket not connected -> done");
            RemoveConnectedSocket(connectedTcpSocketParams);

            return;
        }

        if (_disposed)
        {
            return;
        }

        try
        {
            // Data lands in the peer's own receive buffer, and the peer object travels as state to
            // the callback.
            connectedTcpSocketParams.ConnectedSocket.BeginReceive(connectedTcpSocketParams.ReceiveBuffer, 0, MaxReceiveBuffer, SocketFlags.None, OnReceivedData, connectedTcpSocketParams);
        }
        catch (ObjectDisposedException)
        {
            Logger.Trace("Already disposed");
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
        }
    }

    /// <summary>
    /// Receive callback: finishes one read, decodes it, hands the text to the queue and then
    /// re-arms the read.
    /// </summary>
    private void OnReceivedData(IAsyncResult asyncResult)
    {
        if (_disposed)
        {
            return;
        }

        if (asyncResult.AsyncState is not ConnectedTcpSocketParams connectedTcpSocketParams)
        {
            Logger.Error("null params");

            return;
        }

        try
        {
            var connectedSocket = connectedTcpSocketParams.ConnectedSocket;

            if (!connectedSocket.Connected)
            {
                Logger.Info("Socket disconnected");
                RemoveConnectedSocket(connectedTcpSocketParams);

                return;
            }

            // EndReceive throws when the peer has reset the connection; the catch below removes
            // the peer in that case.
            var received = connectedSocket.EndReceive(asyncResult);

            // Zero bytes means the peer closed the connection. It is removed, and the subclass is
            // told through OnPeerDisconnected.
            if (received == 0)
            {
                Logger.Info("Peer closed the connection");
                RemoveConnectedSocket(connectedTcpSocketParams);

                return;
            }

            // The peer's own decoder keeps the bytes of a multi-byte character split across the
            // 2048-byte buffer boundary until the next chunk completes it.
            var receivedChars = new char[_encoding.GetMaxCharCount(received)];
            var receivedData = new string(receivedChars, 0, connectedTcpSocketParams.Decoder.GetChars(connectedTcpSocketParams.ReceiveBuffer, 0, received, receivedChars, 0));
            // The text is only queued here; parsing happens on the queue, so the next read can
            // start at once.
            OnReceivedData(receivedData, connectedTcpSocketParams);

            if (_disposed)
            {
                return;
            }

            // Re-arming after the hand-off keeps each peer's chunks reaching the queue in the
            // order they arrived.
            ReceiveDataAsync(connectedTcpSocketParams);
        }
        catch (Exception exception)
        {
            Logger.Info("Socket disconnected: " + exception.Message);
            RemoveConnectedSocket(connectedTcpSocketParams);
        }
    }

    /// <summary>
    /// Wraps the chunk and its peer in a closure so HandleQueuedObjectAsync can run it later.
    /// </summary>
    private void OnReceivedData(string data, ConnectedTcpSocketParams connectedTcpSocketParams)
    {
        if (_disposed)
        {
            return;
        }

        Enqueue(() =>
                {
                    return OnReceivedDataAsync(data, connectedTcpSocketParams);
                });
    }

    /// <summary>
    /// Appends the chunk to the peer's unparsed text and extracts every complete
    /// &lt;msg&gt;...&lt;/msg&gt; in it.
    /// </summary>
    private async Task OnReceivedDataAsync(string data, ConnectedTcpSocketParams connectedTcpSocketParams)
    {
        if (_disposed)
        {
            return;
        }

        await Task.Run(() =>
        {
            try
            {
                // Each peer keeps its own unparsed text, so the partial messages of two peers never
                // interleave. The queue runs one handler at a time, in order.
                connectedTcpSocketParams.UnparsedReceivedData += data;

                // Several messages can arrive in one chunk, so the loop runs until no complete
                // message is left.
                while (true)
                {
                    var (messageStartPosition, messageEndPosition) = FindRequestPosInUnparsedReceivedData(connectedTcpSocketParams);

                    // No end tag yet: the partial message stays in the unparsed text for the next
                    // chunk.
                    if (messageEndPosition == -1)
                    {
                        return;
                    }

                    // Worked example: for "<msg><a/></msg>tail" the start is 0 and the end tag is
                    // at 9, so the length is 9 + 6 - 0 = 15 and "tail" remains.
                    var length = messageEndPosition + MessageEndTagLength - messageStartPosition;

                    try
                    {
                        var message = connectedTcpSocketParams.UnparsedReceivedData.Substring(messageStartPosition, length);
                        Logger.Trace("Parse: " + message);
                        var messageDoc = new XmlDocument();
                        messageDoc.LoadXml(message);

                        // The root must be the first child, so text with an XML declaration or
                        // another root name is skipped without error.
                        if (messageDoc.FirstChild is XmlElement root &&
                            root.Name == MessageElementName)
                        {
                            // Only the first child of <msg> is treated as the request, event or
                            // response element.
                            var messageContent = root.FirstChild;

                            if (messageContent != null)
                            {
                                OnXmlMessageReceived(messageContent, connectedTcpSocketParams.RemotePort);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A message that fails to parse is logged, and the step below still drops
                        // it so the loop cannot stall on it.
                        Logger.Error(exception);
                    }

                    // When the message filled the whole text, the text becomes empty rather than
                    // an out-of-range slice.
                    connectedTcpSocketParams.UnparsedReceivedData = length < connectedTcpSocketParams.UnparsedReceivedData.Length
                        ? connectedTcpSocketParams.UnparsedReceivedData[(messageStartPosition + length)..]
                        : string.Empty;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        });
    }

    /// <summary>
    /// Trims the unparsed text to start at the first start tag and returns (0, end tag index), or
    /// an end of -1 when no message is complete.
    /// </summary>
    private (int messageStartPosition, int messageEndPosition) FindRequestPosInUnparsedReceivedData(ConnectedTcpSocketParams connectedTcpSocketParams)
    {
        if (string.IsNullOrEmpty(connectedTcpSocketParams.UnparsedReceivedData))
        {
            return (-1, -1);
        }

        // The start tag is matched exactly, so a <msg> carrying attributes or whitespace is not
        // recognized.
        var messageStartPosition = connectedTcpSocketParams.UnparsedReceivedData.IndexOf(MessageStartTag, StringComparison.Ordinal);

        // Text with no start tag anywhere is discarded, but for its last characters: they may be
        // the beginning of a start tag split across two reads.
        if (messageStartPosition == -1)
        {
            Logger.Trace(MessageStartTag + " not found: " + connectedTcpSocketParams.UnparsedReceivedData);
            // With the 5-character start tag, 10 characters of text keep the last 4, from index
            // Max(0, 10 - 5 + 1) = 6.
            connectedTcpSocketParams.UnparsedReceivedData = connectedTcpSocketParams.UnparsedReceivedData[Math.Max(0, connectedTcpSocketParams.UnparsedReceivedData.Length - MessageStartTag.Length + 1)..];

            return (-1, -1);
        }

        if (messageStartPosition != 0)
        {
            // Leading text before the start tag is dropped, which is why the caller always gets 0
            // as the start.
            connectedTcpSocketParams.UnparsedReceivedData = connectedTcpSocketParams.UnparsedReceivedData[messageStartPosition..];
            messageStartPosition = 0;
        }

        // The first end tag closes the message, so nested <msg> elements are not supported.
        var messageEndPosition = connectedTcpSocketParams.UnparsedReceivedData.IndexOf(MessageEndTag, StringComparison.Ordinal);

        return (messageStartPosition, messageEndPosition);
    }

    /// <summary>
    /// Routes one request, event or response element by name, passing its first child as the
    /// payload.
    /// </summary>
    private void OnXmlMessageReceived(XmlNode messageContent, int remotePort)
    {
        Logger.Trace($"{messageContent.OuterXml} from remote {remotePort}");

        // An element with no child carries no payload and is dropped.
        if (messageContent.FirstChild == null)
        {
            return;
        }

        // A missing id becomes "0", and a non-numeric id also becomes 0.
        if (!int.TryParse(messageContent.Attributes?[IdAttributeName]?.Value ?? "0", out var requestId))
        {
            requestId = 0;
        }

        Logger.Trace($"{messageContent.Name} with id = {requestId} from {remotePort}");

        // Element names other than the three known ones are ignored.
        switch (messageContent.Name)
        {
            case RequestElementName:
                OnXmlRequestReceived(messageContent.FirstChild, remotePort, requestId);

                break;
            case EventElementName:
                OnXmlEventReceived(messageContent.FirstChild, remotePort, requestId);

                break;
            case ResponseElementName:
                OnXmlResponseReceived(messageContent.FirstChild, remotePort, requestId);

                break;
        }
    }

    /// <summary>
    /// Builds &lt;msg&gt;&lt;elementName id="id"&gt;content&lt;/elementName&gt;&lt;/msg&gt; in the
    /// content's own document and sends it to remotePort.
    /// </summary>
    private void SendElement(string elementName, XmlNode elementContent, int remotePort, int id = 0)
    {
        // Without an owner document no nodes can be created, so the send is silently skipped.
        if (elementContent.OwnerDocument == null)
        {
            return;
        }

        var message = elementContent.OwnerDocument.CreateNode(XmlNodeType.Element, MessageElementName, null);
        var element = elementContent.OwnerDocument.CreateNode(XmlNodeType.Element, elementName, null);
        AddXmlNodeAttribute(element, IdAttributeName, id.ToString());
        message.AppendChild(element);
        // AppendChild moves elementContent out of any parent it had, so the caller's tree loses
        // that node.
        element.AppendChild(elementContent);
        SendMessage(message, remotePort);
    }

    /// <summary>
    /// Adds one attribute created in the node's own document; nodes without an attribute collection
    /// or owner document are left unchanged.
    /// </summary>
    public static void AddXmlNodeAttribute(XmlNode xmlNode, string name, string value)
    {
        if (xmlNode.Attributes == null)
        {
            return;
        }

        if (xmlNode.OwnerDocument == null)
        {
            return;
        }

        var attribute = xmlNode.OwnerDocument
                               .CreateAttribute(name);
        xmlNode.Attributes.Append(attribute)
               .Value = value;
    }

    private void SendMessage(XmlNode message, int remotePort)

    {
        // OuterXml has no XML declaration, which matches the parser's requirement that <msg> be
        // the first child.
        SendString(message.OuterXml, remotePort);
    }

    /// <summary>
    /// Writes the string to every tracked peer whose RemotePort equals remotePort; send errors
    /// never reach the caller.
    /// </summary>
    private void SendString(string str, int remotePort)
    {
        try
        {
            Logger.Trace($"{str} to remote {remotePort}");

            // The lock is held for the whole send, so receive-side removals wait until it ends.
            lock (_connectedTcpSocketParams)
            {
                List<ConnectedTcpSocketParams>? faultedPeers = null;

                foreach (var connectedTcpSocketParams in _connectedTcpSocketParams)
                {
                    if (remotePort == connectedTcpSocketParams.RemotePort)
                    {
                        var isFaulted = false;

                        SendString(str, connectedTcpSocketParams.ConnectedSocket, ref isFaulted);

                        if (isFaulted)
                        {
                            // Faulted peers are collected and removed after the loop, since
                            // changing the list inside foreach would throw.
                            faultedPeers ??= [];

                            faultedPeers.Add(connectedTcpSocketParams);
                        }
                    }
                }

                if (faultedPeers == null)
                {
                    return;
                }

                foreach (var faultedPeer in faultedPeers)
                {
                    Logger.Debug("Remove faulted peer");

                    // Faulted peers are taken out of the list here without being closed or
                    // reported through OnPeerDisconnected.
                    _connectedTcpSocketParams.Remove(faultedPeer);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends the whole encoded string with one blocking Send and reports failure through isFaulted
    /// instead of throwing.
    /// </summary>
    private void SendString(string str, Socket socket, ref bool isFaulted)
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            Logger.Trace(str ?? "");
            socket.Send(_encoding.GetBytes(str));
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
            isFaulted = true;
        }
    }

    /// <summary>
    /// Each queued item is a closure from OnReceivedData, so this runs OnReceivedDataAsync for one
    /// chunk.
    /// </summary>
    protected override async Task HandleQueuedObjectAsync(Func<Task> queuedObject)
    {
        await queuedObject();
    }

    #endregion Private Methods

    #region Static Fields

    /// <summary>
    /// Splits netsh output on any line-ending style.
    /// </summary>
    private static readonly Regex RegexLineBreaks = new("\r\n|\r|\n");
    /// <summary>
    /// Takes the first two whitespace-led numbers on a line as a range start and end.
    /// </summary>
    private static readonly Regex RegexPortRange = new(@"\s+(?<begin>\d+)\s+(?<end>\d+)");
    private static readonly string MessageStartTag = "<" + MessageElementName + ">";
    private static readonly string MessageEndTag = "</" + MessageElementName + ">";
    /// <summary>
    /// Cached because the parse loop adds it to every message length.
    /// </summary>
    private static readonly int MessageEndTagLength = MessageEndTag.Length;

    #endregion Static Fields

    #region Public Methods

    /// <summary>
    /// Returns every port inside the ranges the OS reports as excluded for the protocol; any
    /// failure yields an empty set, so nothing is skipped.
    /// </summary>
    public static async Task<HashSet<int>> GetExcludedPortsAsync(string protocol)
    {
        Logger.Trace(protocol ?? "");

        var excludedPortSet = new HashSet<int>();

        await Task.Run(() =>
        {
            try
            {
                var netShResult = GetExcludedPortsFromNetSh(protocol);

                Logger.Trace(netShResult);

                foreach (var resultsLine in RegexLineBreaks.Split(netShResult))
                {
                    var (from, to) = ParseExcludedPortsLine(resultsLine);

                    // Lines without a range give from = 0 and are skipped; for "  5000  5004"
                    // ports 5000 to 5004 are all added.
                    if (from > 0)
                    {
                        Logger.Debug($"{from} - {to}");

                        for (var port = from; port <= to; port++)
                        {
                            excludedPortSet.Add(port);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        });

        return excludedPortSet;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Runs netsh and returns its standard output, or an empty string on failure.
    /// </summary>
    private static string GetExcludedPortsFromNetSh(string protocol)
    {
        try
        {
            // Only ASCII letters are allowed because the value is appended unquoted to the
            // command-line arguments.
            if (string.IsNullOrEmpty(protocol) || !protocol.All(char.IsAsciiLetter))
            {
                Logger.Warn("Invalid protocol for excluded port range query");

                return string.Empty;
            }

            using var process = new Process
                          {
                              StartInfo =
                              {
                                  FileName = "netsh.exe",
                                  Arguments = "interface ipv4 show excludedportrange protocol=" + protocol,
                                  UseShellExecute = false,
                                  RedirectStandardOutput = true,
                                  CreateNoWindow = true
                              }
                          };

            process.Start();

            // ReadToEnd returns once the process closes its output, so the whole table is read
            // before parsing.
            return process.StandardOutput
                          .ReadToEnd();
        }
        catch (Exception exception)
        {
            Logger.Error(exception);
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns (0, 0) for empty lines and lines without two numbers, since TryParse fails on an
    /// unmatched group's empty value.
    /// </summary>
    private static (int from, int to) ParseExcludedPortsLine(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return (0, 0);
        }

        var match = RegexPortRange.Match(line);
        var beginGroup = match.Groups["begin"];
        var endGroup = match.Groups["end"];

        if (!int.TryParse(beginGroup.Value, out var valueOfBeginGroup))
        {
            return (0, 0);
        }

        if (!int.TryParse(endGroup.Value, out var valueOfEndGroup))
        {
            return (0, 0);
        }

        // The bounds are ordered so a reversed pair still gives from <= to.
        var from = Math.Min(valueOfBeginGroup, valueOfEndGroup);
        var to = Math.Max(valueOfBeginGroup, valueOfEndGroup);

        return (from, to);
    }

    /// <summary>
    /// Returns the first port in the range that is not excluded, not a local port of any active
    /// connection and not listened on.
    /// </summary>
    public static async Task<int> FindFreeTcpPortAsync(
        int startPort,
        int endPort,
        HashSet<int> excludedPortSet)
    {
        var chosenPort = 0;

        await Task.Run(() =>
        {
            try
            {
                Logger.Trace($"{startPort} - {endPort}");
                // Connections and listeners are read once, so the result is only a snapshot and a
                // later bind can still fail.
                var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                var tcpConnectionInformationArray = ipGlobalProperties.GetActiveTcpConnections();
                var ipEndPointArray = ipGlobalProperties.GetActiveTcpListeners();

                // Both bounds are inclusive. 0 means no port in the range was free, and
                // ListenAsync relies on that.
                for (var currentPort = startPort; currentPort <= endPort; currentPort++)
                {
                    if (excludedPortSet.Contains(currentPort) ||
                        tcpConnectionInformationArray.Any(
                            tcpConnectionInformation =>
                            {
                                return tcpConnectionInformation.LocalEndPoint.Port == currentPort;
                            }) ||
                        ipEndPointArray.Any(listeningEndpoint =>
                                            {
                                                return listeningEndpoint.Port == currentPort;
                                            }))
                    {
                        continue;
                    }

                    Logger.Trace($"TCP port {currentPort} is available.");
                    chosenPort = currentPort;

                    return;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        });

        return chosenPort;
    }

    #endregion Private Methods
}
