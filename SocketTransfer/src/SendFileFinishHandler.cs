namespace SocketTransfer
{
	/// <summary>
	/// Raised when SendFile's send of the header and the file's bytes has completed.
	/// </summary>
	public delegate void SendFileFinishHandler(string serverIP);
}
