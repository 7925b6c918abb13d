using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SocketTransfer;
using Xunit;

namespace Tests
{
    public class SocketTransferTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectRaisesServerReady()
        {
            int port = FreePort();
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var server = new SocketServer("127.0.0.1", port, folder);
            server.StartListen();
            var client = new SocketClient("127.0.0.1", port, "127.0.0.1");
            var ready = new ManualResetEventSlim();
            client.ServerReady += (ip, version) => ready.Set();
            client.Connect();
            Assert.True(ready.Wait(5000));
            Assert.True(client.IsReady);
            client.Close();
            server.StopListen();
        }
    }
}
