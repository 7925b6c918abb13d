// Stand-in for an NTP time server: answers each request on a UDP port of 127.0.0.1 with this
// machine's clock, as an NTP server reply (transmit timestamp at byte 40).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TimeServerStandIn
{
    public class TimeServer : IDisposable
    {
        private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public IPEndPoint EndPoint => (IPEndPoint)udp.Client.LocalEndPoint;

        public TimeServer()
        {
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint client = null;
                    if (udp.Receive(ref client).Length < 48)
                        continue;
                    // Only the transmit timestamp is filled in; the originate and receive
                    // timestamps stay zero, whereas an NTP server copies the request's transmit
                    // time and stamps the request's arrival.
                    byte[] reply = new byte[48];
                    reply[0] = 0x1C; // leap indicator 0, version 3, mode 4 (server)
                    reply[1] = 1; // stratum 1
                    TimeSpan sinceEpoch = DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    ulong seconds = (ulong)sinceEpoch.TotalSeconds;
                    ulong fraction = (ulong)((sinceEpoch.TotalSeconds - seconds) * 0x100000000L);
                    for (int i = 0; i < 4; i++)
                    {
                        reply[40 + i] = (byte)(seconds >> (24 - 8 * i));
                        reply[44 + i] = (byte)(fraction >> (24 - 8 * i));
                    }
                    udp.Send(reply, reply.Length, client);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            udp.Close();
        }
    }
}
