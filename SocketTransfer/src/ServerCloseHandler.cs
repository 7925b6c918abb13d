/*
 * Raised after a C,3 message makes the client close its socket.
 */
namespace SocketTransfer
{
	public delegate void ServerCloseHandler(string serverIP);
}
