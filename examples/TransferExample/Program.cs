/*
 * Runs both ends of a transfer in one process and steps through it with wait handles that the
 * event handlers set. It waits for the ready answer, announces the file count, sends each file and
 * waits for its acknowledgement, then exchanges one message each way. Last it closes the server
 * and waits for both ServerClose on the client and ReceiveFileFail on the server. Every wait has a
 * timeout; on a timeout Fail prints the reason and the program exits with 1, and 2 means too few
 * arguments.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SocketTransfer;

// Sends the files named on the command line from a SocketClient to a SocketServer on 127.0.0.1,
// printing every event: TransferExample <receive folder> <file.cut>...
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: TransferExample <receive folder> <file.cut>...");
            return 2;
        }
        // A free port is found by binding port 0 and releasing it, so the server can then bind
        // that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var ready = new ManualResetEventSlim();
        // An auto-reset event rearms after each wait, so each file waits for its own
        // acknowledgement.
        var acknowledged = new AutoResetEvent(false);
        // The count of 2 is one message in each direction; the wait ends only when both have
        // arrived, in either order.
        var messages = new CountdownEvent(2);
        var closed = new ManualResetEventSlim();
        var ended = new ManualResetEventSlim();

        // CreateDirectory makes the receive folder if it is missing and returns it, so FullName is
        // an absolute path.
        var server = new SocketServer("127.0.0.1", port, Directory.CreateDirectory(args[0]).FullName) { NewVersion = "1.0.0" };
        server.ReceiveSegmentFileFinish += file => Console.WriteLine($"server: received {file}");
        server.ReceiveClientNotify += (ip, message) => { Console.WriteLine($"server: message from {ip}: {message}"); messages.Signal(); };
        server.ReceiveFileFail += () => { Console.WriteLine("server: receive ended"); ended.Set(); };
        server.StartListen();

        var client = new SocketClient("127.0.0.1", port, "127.0.0.1");
        client.ServerReady += (ip, version) => { Console.WriteLine($"client: server {ip} ready, version {version}"); ready.Set(); };
        client.SendFileFinish += ip => Console.WriteLine($"client: file sent to {ip}");
        client.SendSegmentFileFinish += (ip, index) => { Console.WriteLine($"client: {ip} acknowledged file {index}"); acknowledged.Set(); };
        client.ReceiveServerNotify += (ip, message) => { Console.WriteLine($"client: message from {ip}: {message}"); messages.Signal(); };
        client.ServerClose += ip => { Console.WriteLine($"client: server {ip} closed"); closed.Set(); };
        client.FailSendFile += (sender, e) => Console.WriteLine("client: send failed");
        client.Connect();
        if (!ready.Wait(5000))
            return Fail("no ready answer");

        client.NotifyFileTransferStart(args.Length - 1);
        // "C,5" has no answer; the header must not reach the server in the same read.
        SpinWait.SpinUntil(() => server.IsFileTransferMode, 5000);
        for (int i = 1; i < args.Length; i++)
        {
            // The loop index doubles as the file's index, so the first file after the program name
            // is "1".
            client.SendFile(Path.GetFullPath(args[i]), i.ToString());
            if (!acknowledged.WaitOne(10000))
                return Fail("no acknowledgement for " + args[i]);
        }

        client.NotifyMessage("hello from the client");
        server.NotifyMessage("hello from the server");
        if (!messages.Wait(5000))
            return Fail("messages missing");

        server.Close();
        // The server's ReceiveFileFail fires here because its receive ends after Close; the
        // example counts that as the end of the session.
        if (!closed.Wait(5000) || !ended.Wait(5000))
            return Fail("no ServerClose");
        server.StopListen();
        // The server's accept callback ends on a pool thread; Mono aborts if it is cut by the exit.
        Thread.Sleep(200);
        Console.WriteLine("done");
        return 0;
    }

    static int Fail(string why)
    {
        Console.WriteLine("failed: " + why);
        return 1;
    }
}
