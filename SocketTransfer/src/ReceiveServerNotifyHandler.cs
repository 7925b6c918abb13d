/*
 * Carries a four-field C,7 message's third field as serverIP, fourth as message.
 */
namespace SocketTransfer
{
	public delegate void ReceiveServerNotifyHandler(string serverIP, string message);
}
