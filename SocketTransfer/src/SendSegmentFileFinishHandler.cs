/*
 * Raised on a four-field C,6 reply, passing its fourth field as index.
 */
namespace SocketTransfer
{
	public delegate void SendSegmentFileFinishHandler(string serverIP, string index);
}
