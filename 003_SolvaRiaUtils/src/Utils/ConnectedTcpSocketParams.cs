using System.Net.Sockets;

namespace SolvaRia.Utils.Utils;

/// <summary>
/// One connected peer of a TcpLink with its receive buffer.
/// </summary>
public class ConnectedTcpSocketParams(Socket connectedSocket, int remotePort)
{
    public Socket ConnectedSocket { get; } = connectedSocket;
    public int RemotePort { get; } = remotePort;
    public byte[] ReceiveBuffer { get; } = new byte[TcpLink.MaxReceiveBuffer];
}
