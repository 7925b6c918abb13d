/*
 * Tests SocketServer and SocketClient over 127.0.0.1. Most tests use the Loopback fixture, where
 * the events of both ends are queued as short strings and taken in order with Next. Others drive
 * one end with a raw TcpListener or TcpClient that writes the text protocol by hand, so the exact
 * bytes on the wire are checked. Before SendFile, each test waits for Server.IsFileTransferMode,
 * because the transfer-start command gets no answer. Tests run one at a time, assembly-wide.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SocketTransfer;
using Xunit;

// Mono crashed now and then (SIGSEGV) with the two classes running side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A SocketServer on 127.0.0.1 at a free port, receiving into a fresh folder, and a client for it.</summary>
    public sealed class Loopback : IDisposable
    {
        /// <summary>
        /// Each fixture receives into its own GUID-named temp folder, so received files never
        /// collide between tests; Dispose deletes it with its contents.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// The port is found by briefly binding port 0, so the server can then bind it by number.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly SocketServer Server;
        public readonly SocketClient Client;
        /// <summary>
        /// Handlers run on socket callback threads, so every event goes through this thread-safe
        /// queue and Next takes them in arrival order.
        /// </summary>
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        /// <summary>
        /// The handler increments this with Interlocked from a callback thread; tests poll it with
        /// SpinUntil.
        /// </summary>
        public int ReceiveFails;

        /// <summary>
        /// The server listens before the client connects, and every handler is attached before
        /// Connect, so the ready answer cannot arrive unobserved. With readyHandler false,
        /// ServerReady has no handler at all.
        /// </summary>
        public Loopback(bool readyHandler = true)
        {
            Server = new SocketServer("127.0.0.1", Port, Folder) { NewVersion = "2.1" };
            Server.ReceiveSegmentFileFinish += file => Events.Add("received " + file);
            Server.ReceiveClientNotify += (ip, message) => Events.Add($"server got {ip} [{message}]");
            Server.ReceiveFileFail += () => Interlocked.Increment(ref ReceiveFails);
            Server.StartListen();
            Client = NewClient(readyHandler);
            Client.Connect();
        }

        public SocketClient NewClient(bool readyHandler = true)
        {
            var client = new SocketClient("127.0.0.1", Port, "127.0.0.1");
            if (readyHandler)
                client.ServerReady += (ip, version) => Events.Add($"ready {ip} {version}");
            client.SendFileFinish += ip => Events.Add("sent " + ip);
            client.SendSegmentFileFinish += (ip, index) => Events.Add($"ack {ip} {index}");
            client.ReceiveServerNotify += (ip, message) => Events.Add($"client got {ip} [{message}]");
            client.ServerClose += ip => Events.Add("closed " + ip);
            client.FailSendFile += (sender, e) => Events.Add("send failed");
            return client;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Blocks up to the given time for the next event and fails the test with "no event came"
        /// on a timeout.
        /// </summary>
        public string Next(int milliseconds = 5000)
        {
            Assert.True(Events.TryTake(out string item, milliseconds), "no event came");
            return item;
        }

        /// <summary>
        /// Each file gets its own GUID folder, so the same name can be written again and the sent
        /// file's name is exactly the name given.
        /// </summary>
        public string WriteFile(string name, byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            File.WriteAllBytes(Path.Combine(path, name), data);
            return Path.Combine(path, name);
        }

        /// <summary>
        /// Closes the client before the server stops listening, then deletes the receive folder
        /// with whatever arrived.
        /// </summary>
        public void Dispose()
        {
            Client.Close();
            Server.StopListen();
            Directory.Delete(Folder, true);
        }
    }

    public class SocketTransferTests
    {
        [Fact]
        public void ConnectIsAnsweredWithTheServersVersion()
        {
            using (var loop = new Loopback())
            {
                // The first event after Connect is the answer to the connection test, carrying the
                // fixture's NewVersion "2.1".
                Assert.Equal("ready 127.0.0.1 2.1", loop.Next());
                Assert.True(loop.Client.IsReady);
            }
        }

        [Fact]
        public void ClientWithoutReadyHandlerBecomesReadyAndSends()
        {
            using (var loop = new Loopback(readyHandler: false))
            {
                // With no ServerReady handler, readiness shows only through IsReady, so the test
                // polls it.
                Assert.True(SpinWait.SpinUntil(() => loop.Client.IsReady, 5000));
                loop.Client.NotifyFileTransferStart(1);
                Assert.True(SpinWait.SpinUntil(() => loop.Server.IsFileTransferMode, 5000));
                loop.Client.SendFile(loop.WriteFile("x.cut", new byte[] { 1, 2, 3 }), "1");
                // Each file gives three events (sent, acknowledged, received) from different
                // threads in no fixed order, so the test looks for one among the three.
                Assert.Contains("sent 127.0.0.1", new[] { loop.Next(), loop.Next(), loop.Next() });
            }
        }

        [Fact]
        public void FilesArriveWholeAndEachIsAcknowledgedWithItsIndex()
        {
            using (var loop = new Loopback())
            {
                // Discards the ready event so that Next returns the transfer events.
                loop.Next();
                // 300000 seeded random bytes give reproducible content that cannot arrive in a
                // single read.
                var big = new byte[300000];
                new Random(1).NextBytes(big);
                // The first name is non-ASCII to check how names are carried; the second has a
                // suffix after .cut, and the test expects it stored as second.cut.
                var files = new[] { loop.WriteFile("第一.cut", big), loop.WriteFile("second.cut.0042", Encoding.UTF8.GetBytes("second")) };
                // A longer file already named second.cut sits in the folder, so the check below
                // fails if any of its old tail survives the new file.
                File.WriteAllText(Path.Combine(loop.Folder, "second.cut"), "an older and longer second");
                loop.Client.NotifyFileTransferStart(2);
                Assert.True(SpinWait.SpinUntil(() => loop.Server.IsFileTransferMode, 5000));
                for (int i = 0; i < 2; i++)
                {
                    loop.Client.SendFile(files[i], (i + 1).ToString());
                    var seen = new[] { loop.Next(), loop.Next(), loop.Next() };
                    Assert.Contains("sent 127.0.0.1", seen);
                    // The index sent as "1" is expected back zero-padded to six digits; the
                    // interpolation "00000{i + 1}" matches that only for 1 to 9.
                    Assert.Contains($"ack 127.0.0.1 00000{i + 1}", seen);
                    Assert.Contains(i == 0 ? "received 第一.cut" : "received second.cut", seen);
                }
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(loop.Folder, "第一.cut")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(loop.Folder, "second.cut")));
                // After the two announced files, the server is expected to have left transfer mode
                // by itself.
                Assert.False(loop.Server.IsFileTransferMode);
                Assert.Equal(0, loop.ReceiveFails);
            }
        }

        [Fact]
        public void MessagesGoBothWaysWithoutPadding()
        {
            using (var loop = new Loopback())
            {
                loop.Next();
                // The received text must equal "hi" exactly, with nothing padded onto it.
                loop.Client.NotifyMessage("hi");
                Assert.Equal("server got 127.0.0.1 [hi]", loop.Next());
                loop.Server.NotifyMessage("hello");
                Assert.Equal("client got 127.0.0.1 [hello]", loop.Next());
            }
        }

        [Fact]
        public void ASecondClientIsServedWhileTheFirstStaysConnected()
        {
            using (var loop = new Loopback())
            {
                loop.Next();
                // A second client from the same address connects while the first stays open and
                // gets its own ready answer.
                var second = loop.NewClient();
                second.Connect();
                Assert.Equal("ready 127.0.0.1 2.1", loop.Next());
                second.NotifyMessage("from the second");
                Assert.Equal("server got 127.0.0.1 [from the second]", loop.Next());
                second.Close();
            }
        }

        [Fact]
        public void ClientCloseFreesTheServerForTheNextClient()
        {
            // No using: Dispose would close the client a second time, and on Mono a Send that
            // races the read callback's close marks the disposed socket connected again.
            var loop = new Loopback();
            loop.Next();
            // The first client closes before the second connects; the second must still get its
            // ready answer.
            loop.Client.Close();
            var second = loop.NewClient();
            second.Connect();
            Assert.Equal("ready 127.0.0.1 2.1", loop.Next());
            second.Close();
            loop.Server.StopListen();
            Directory.Delete(loop.Folder, true);
        }

        [Fact]
        public void ServerCloseReachesTheClientPromptlyFreesTheChannelAndStopListenStopsAccepting()
        {
            // Cleanup is done by hand at the end rather than through Dispose.
            var loop = new Loopback();
            loop.Next();
            loop.Client.NotifyFileTransferStart(1);
            Assert.True(SpinWait.SpinUntil(() => loop.Server.IsFileTransferMode, 5000));
            loop.Client.SendFile(loop.WriteFile("a.cut", new byte[1000]), "1");
            // Discards the three events of the sent file.
            for (int i = 0; i < 3; i++)
                loop.Next();
            loop.Server.Close();
            // The one-second timeout here, shorter than the default, is what makes the check
            // "prompt".
            Assert.Equal("closed 127.0.0.1", loop.Next(1000));
            // The server stops reading the closed channel after one failed receive.
            Assert.True(SpinWait.SpinUntil(() => loop.ReceiveFails > 0, 5000));
            // The pause gives any further failed receive time to be counted before the exact count
            // of 1 is asserted.
            Thread.Sleep(300);
            Assert.Equal(1, loop.ReceiveFails);
            var second = loop.NewClient();
            second.Connect();
            Assert.Equal("ready 127.0.0.1 2.1", loop.Next());
            loop.Server.NotifyMessage("again");
            Assert.Equal("client got 127.0.0.1 [again]", loop.Next());
            second.Close();
            loop.Server.StopListen();
            Thread.Sleep(300);
            // After StopListen a new connection must be refused, which TcpClient reports as
            // SocketException.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, loop.Port));
            // No event may arrive in the next 200 ms; if one does, its text becomes the failure
            // message.
            Assert.False(loop.Events.TryTake(out string late, 200), late);
            Directory.Delete(loop.Folder, true);
        }

        [Fact]
        public void ServerKeepsUpALongSessionAndGivesUpAFileCutOffByTheClient()
        {
            // The server is built without the fixture so that a raw TcpClient can write protocol
            // text directly.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            int port = Loopback.FreePort(), fails = 0;
            var server = new SocketServer("127.0.0.1", port, folder) { NewVersion = "2.1" };
            server.ReceiveFileFail += () => Interlocked.Increment(ref fails);
            server.StartListen();
            using (var peer = new TcpClient("127.0.0.1", port))
            {
                var answer = new byte[64];
                // Each connection test waits for its answer, so each is a read of its own.
                for (int i = 0; i < 30000; i++)
                {
                    peer.Client.Send(Encoding.UTF8.GetBytes("C,2,127.0.0.1"));
                    // The answer must be exactly "C,1," followed by the version, with no padding
                    // or trailing bytes.
                    Assert.Equal("C,1,2.1", Encoding.UTF8.GetString(answer, 0, peer.Client.Receive(answer)));
                }
                // Announces one file; there is no answer, so the test polls IsFileTransferMode
                // instead.
                peer.Client.Send(Encoding.UTF8.GetBytes("C,5,127.0.0.1,1"));
                Assert.True(SpinWait.SpinUntil(() => server.IsFileTransferMode, 5000));
                // A file header for short.cut, its name padded to 255 characters, with index
                // 000001.
                peer.Client.Send(Encoding.UTF8.GetBytes($"B,0000000100,{"short.cut".PadRight(255)},000001"));
                // Only 10 bytes follow before the using block closes the connection, and the test
                // expects the server to report ReceiveFileFail for the cut-off file.
                peer.Client.Send(new byte[10]);
            }
            Assert.True(SpinWait.SpinUntil(() => fails > 0, 5000));
            server.StopListen();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MalformedAddressesAreRefused()
        {
            // Assert.Throws<Exception> passes only for exactly System.Exception, not a subclass
            // such as FormatException.
            Assert.Throws<Exception>(() => new SocketServer("127.0.0.300", 1, Path.GetTempPath()));
            Assert.Throws<Exception>(() => new SocketClient("not an ip", 1, "127.0.0.1"));
        }

        [Fact]
        public void SendFileRefusesAMissingFileAndAServerThatIsNotReady()
        {
            // The listener is started but never accepts or answers, so Connect succeeds but no
            // ready answer ever comes.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var client = new SocketClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, "127.0.0.1");
            client.Connect();
            string file = Path.GetTempFileName();
            var notReady = Assert.Throws<Exception>(() => client.SendFile(file, "1"));
            Assert.Contains("尚未就緒", notReady.Message);
            // IsReady is set by hand to get past the readiness check, so the second call is
            // refused for the missing file instead.
            client.IsReady = true;
            var missing = Assert.Throws<Exception>(() => client.SendFile(file + ".missing", "1"));
            Assert.Contains("不存在", missing.Message);
            client.Close();
            silent.Stop();
            File.Delete(file);
        }

        [Fact]
        public void ClientReadsMessagesThatArriveTogetherAndStopsWhenTheServerDropsWithoutClosing()
        {
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var client = new SocketClient("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, "127.0.0.1");
            var events = new BlockingCollection<string>();
            client.ReceiveServerNotify += (ip, message) => events.Add(message);
            client.SendSegmentFileFinish += (ip, index) => events.Add(index);
            client.Connect();
            string longMessage = new string('x', 100);
            using (Socket accepted = peer.AcceptSocket())
            {
                // Reads the client's connection test so that the reply below goes out after it.
                accepted.Receive(new byte[64]);
                // Three protocol messages go out in one Send: a ready answer with version x, a
                // 100-character message and an acknowledgement of 000001. The client must split
                // them apart.
                accepted.Send(Encoding.UTF8.GetBytes("C,1,x" + "C,7,127.0.0.1," + longMessage + "C,6,127.0.0.1,000001"));
                Assert.True(SpinWait.SpinUntil(() => client.IsReady, 5000));
                Assert.True(events.TryTake(out string notified, 5000));
                Assert.Equal(longMessage, notified);
                Assert.True(events.TryTake(out string acknowledged, 5000));
                Assert.Equal("000001", acknowledged);
            }
            // While the client still reads the dropped socket it counts as connected.
            Assert.True(SpinWait.SpinUntil(() =>
                Assert.Throws<Exception>(() => client.SendFile("missing.cut", "1")).Message.Contains("斷線"), 5000));
            peer.Stop();
        }

        [Fact]
        public void SendCutOffByThePeerRaisesFailSendFile()
        {
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var client = new SocketClient("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, "127.0.0.1");
            var failed = new ManualResetEventSlim();
            client.FailSendFile += (sender, e) => failed.Set();
            client.Connect();
            using (Socket accepted = peer.AcceptSocket())
            {
                accepted.Receive(new byte[64]);
                // A ready answer with version 9, so SendFile passes its readiness check.
                accepted.Send(Encoding.UTF8.GetBytes("C,1,9"));
                Assert.True(SpinWait.SpinUntil(() => client.IsReady, 5000));
                string file = Path.GetTempFileName();
                // 32 MiB keeps the send in progress when the peer drops the connection.
                File.WriteAllBytes(file, new byte[32 * 1024 * 1024]);
                client.SendFile(file, "1");
                // A zero-second linger makes Close reset the connection instead of closing it
                // gracefully, so the client's send fails with an error.
                accepted.LingerState = new LingerOption(true, 0);
                accepted.Close();
                Assert.True(failed.Wait(10000));
                File.Delete(file);
            }
            peer.Stop();
        }
    }
}
