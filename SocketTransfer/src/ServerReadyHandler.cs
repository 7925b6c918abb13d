/*
 * Raised on a three-field C,1 reply, after IsReady is set, passing its third field.
 */
namespace SocketTransfer
{
	public delegate void ServerReadyHandler(string serverIP, string version);
}
