using System.Net.Sockets;
using System.Text;

namespace SolvaRia.Utils.Utils;

/// <summary>
/// One connected peer of a TcpLink with its receive buffer, its decoder and the text received
/// from it that is not parsed yet.
/// </summary>
public class ConnectedTcpSocketParams(Socket connectedSocket, int remotePort)
{
    public Socket ConnectedSocket { get; } = connectedSocket;
    public int RemotePort { get; } = remotePort;
    public byte[] ReceiveBuffer { get; } = new byte[TcpLink.MaxReceiveBuffer];
    public required Decoder Decoder { get; init; }
    public string UnparsedReceivedData { get; set; } = string.Empty;
}
