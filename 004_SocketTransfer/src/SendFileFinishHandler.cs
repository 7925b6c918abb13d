namespace SocketTransfer
{
	/// <summary>
	/// Declared for whole-file completion; the client shown never raises it.
	/// </summary>
	public delegate void SendFileFinishHandler(string serverIP);
}
