/*
 * String-level crypto helpers used by the licensing code: DES to and from uppercase hex text, RSA
 * with PKCS#1 v1.5 padding using an XML key, a ready provider or raw parameters, and an MD5 hex
 * digest. Hex output comes from BitConverter with the dashes removed, and every decoder reads two
 * hex characters per byte. A small NTP client reads a server's transmit timestamp over UDP and
 * converts it to local time; Certification uses it as its preferred clock.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace sybeTro
{
    /// <summary>
    /// 密碼學類
    /// </summary>
    public class Cryptography
    {
        /// <summary>
        /// DES - 加密
        /// </summary>
        /// <param name="original"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static string EncryptDES(string original, string key, string iv)
        {
            // The provider's default CBC mode with PKCS7 padding always yields whole 8-byte
            // blocks. For example, an 8-character input gains a full pad block, becomes 16 bytes,
            // and is returned as 32 uppercase hex characters. Non-ASCII characters become '?' when
            // encoded.
            try
            {
                //指定加密的運算法則為DES
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // DES requires an eight-byte key and IV. ASCII turns each character into one byte,
                // so strings of any other length make these setters throw, and the catch passes
                // that on.
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(iv);
                //將字串轉成ASCII 的Byte陣列 
                byte[] data = Encoding.ASCII.GetBytes(original);
                //開始加密
                ICryptoTransform encryptor = des.CreateEncryptor();
                //回傳加密後的值
                return BitConverter.ToString(encryptor.TransformFinalBlock(data, 0, data.Length)).Replace("-", string.Empty);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// DES 解密
        /// </summary>
        /// <param name="hexString"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static string DecryptDES(string hexString, string key, string iv)
        {
            // Any failure (bad hex, wrong key, bad padding) returns the input unchanged instead of
            // throwing, so callers must treat "output equals input" as possible.
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(iv);
                // Two hex characters make one byte, so "0AFF" becomes 0x0A, 0xFF. An odd trailing
                // character is ignored.
                byte[] str = new byte[hexString.Length / 2];
                int qq = 0;
                for (int i = 0; i < hexString.Length / 2; i++)
                {
                    str[i] = byte.Parse(hexString[qq].ToString() + hexString[qq + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                    qq += 2;
                }

                ICryptoTransform decryptor = des.CreateDecryptor();
                string decrypted = Encoding.ASCII.GetString(decryptor.TransformFinalBlock(str, 0, str.Length));
                return decrypted;
            }
            catch
            {
                return hexString;
            }
        }

        /// <summary>
        /// RSA - 加密
        /// </summary>
        /// <param name="original"></param>
        /// <param name="xmlString"></param>
        /// <returns></returns>
        public static string EncryptRSA(string original, string xmlString)
        {
            // fOAEP false selects PKCS#1 v1.5 padding, which limits input to the key size minus 11
            // bytes, for example 117 bytes for a 1024-bit key. The XML may hold only the public
            // part.
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xmlString);

                byte[] data = Encoding.ASCII.GetBytes(original);
                return BitConverter.ToString(rsa.Encrypt(data, false)).Replace("-", string.Empty);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the caller's provider as configured and leaves it to the caller to dispose.
        /// </summary>
        public static string EncryptRSA(string original, RSACryptoServiceProvider rsa)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(original);
                return BitConverter.ToString(rsa.Encrypt(data, false)).Replace("-", string.Empty);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// RSA - 加密
        /// </summary>
        /// <param name="original"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string EncryptRSA(string original, RSAParameters parameters)
        {
            // The parameters need only the modulus and exponent for encryption.
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(parameters);

                byte[] data = Encoding.ASCII.GetBytes(original);
                return BitConverter.ToString(rsa.Encrypt(data, false)).Replace("-", string.Empty);
            }
            catch
            {
                throw;
            }
        }

        public static string DecryptRSA(string hexString, string xmlString)
        {
            try
            {
                // The XML must include the private key, or Decrypt throws.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(xmlString);

                byte[] str = new byte[hexString.Length / 2];
                int qq = 0;
                for (int i = 0; i < hexString.Length / 2; i++)
                {
                    str[i] = byte.Parse(hexString[qq].ToString() + hexString[qq + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                    qq += 2;
                }

                // The decrypted bytes are read as ASCII, mirroring EncryptRSA.
                string decrypted = Encoding.ASCII.GetString(rsa.Decrypt(str, false));

                return decrypted;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the caller's provider, which must hold the private key.
        /// </summary>
        public static string DecryptRSA(string hexString, RSACryptoServiceProvider rsa)
        {
            try
            {
                byte[] str = new byte[hexString.Length / 2];
                int qq = 0;
                for (int i = 0; i < hexString.Length / 2; i++)
                {
                    str[i] = byte.Parse(hexString[qq].ToString() + hexString[qq + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                    qq += 2;
                }
                string decrypted = Encoding.ASCII.GetString(rsa.Decrypt(str, false));
                return decrypted;
            }
            catch
            {
                throw;
            }
        }

        public static string DecryptRSA(string hexString, RSAParameters parameters)
        {
            try
            {
                // The parameters must include the private components.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(parameters);
                byte[] str = new byte[hexString.Length / 2];
                int qq = 0;
                for (int i = 0; i < hexString.Length / 2; i++)
                {
                    str[i] = byte.Parse(hexString[qq].ToString() + hexString[qq + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                    qq += 2;
                }

                string decrypted = Encoding.ASCII.GetString(rsa.Decrypt(str, false));

                return decrypted;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 取得 MD5
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        public static string GetMD5(string original)
        {
            // Hashes the UTF-8 bytes; the 16-byte digest becomes 32 uppercase hex characters.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] ptwds = md5.ComputeHash(Encoding.UTF8.GetBytes(original));
            return BitConverter.ToString(ptwds).Replace("-", string.Empty);
        }
    }

    #region NTP
    /// <summary>
    /// Sends one 48-byte client packet to an NTP server and converts the reply's transmit timestamp
    /// into local time.
    /// </summary>
    internal class NtpClient
    {
        /// <summary>
        /// 使用ntpServer = time-a.nist.gov
        /// </summary>
        /// <returns></returns>
        public static DateTime GetNetworkTime()
        {
            // Overload with a built-in server name; Certification passes its own host instead.
            return GetNetworkTime("time-a.nist.gov");
        }

        /// <summary>
        /// Gets the current DAYTIME from an NTP server.
        /// </summary>
        public static DateTime GetNetworkTime(String ntpServer)
        {
            // NTP uses UDP

            System.Net.IPAddress[] addresses = System.Net.Dns.GetHostEntry(ntpServer).AddressList;

            // Only the first resolved address is used; GetHostEntry itself throws if the name does
            // not resolve.
            if (addresses == null || addresses.Length == 0)
                throw new ArgumentException("Could not resolve ip address from '" + ntpServer + "'.", "ntpServer");

            // Port 123 is the standard NTP port.
            System.Net.IPEndPoint ep = new System.Net.IPEndPoint(addresses[0], 123);

            return GetNetworkTime(ep);
        }

        /// <summary>
        /// Gets the current DAYTIME from an NTP server.
        /// </summary>
        public static DateTime GetNetworkTime(System.Net.IPEndPoint ep)
        {
            // NTP uses UDP

            System.Net.Sockets.Socket s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // One-second limits on send and receive. Connect on a UDP socket only fixes the peer
            // address.
            s.ReceiveTimeout = 1000;
            s.SendTimeout = 1000;
            s.Connect(ep);

            // NTP Packet Header:
            //
            //  0               1               2               3
            //  0 1 2 3 4 5 6 7 0 1 2 3 4 5 6 7 0 1 2 3 4 5 6 7 0 1 2 3 4 5 6 7
            // +---------------+---------------+---------------+---------------+
            // |  Livewireatus | Stratum       | Poll          | Precision     |
            // +---------------+---------------+---------------+---------------+
            // | Root Delay                                                    |
            // +---------------+---------------+---------------+---------------+
            // | Root Dispersion                                               |
            // +---------------+---------------+---------------+---------------+
            // | Reference Identifier                                          |
            // +---------------+---------------+---------------+---------------+
            // | Reference Timestamp (64)                                      |
            // +---------------+---------------+---------------+---------------+
            // | Originate Timestamp (64)                                      |
            // +---------------+---------------+---------------+---------------+
            // | Receive Timestamp (64)                                        |
            // +---------------+---------------+---------------+---------------+
            // | Transmit Timestamp (64)                                       |
            // +---------------+---------------+---------------+---------------+
            //
            // Livewireatus              - 2 bits   Livewireatus indicator
            // Version                   - 3 bits   Version number of the protocol
            // Mode                      - 3 bits   Client will pick mode 3 for client
            //
            // Stratum                   - 8 bits   Stratum level of the local clock
            // Poll                      - 8 bits   Maximum interval between successive messages
            // Precision                 - 8 bits   Precision level of the local clock
            //
            // Root Delay                - 32 bits  Round trip time to the primary reference source
            // Root Dispersion           - 32 bits  Nominal error relative to the primary reference source
            //
            // Reference Identifier      - 32 bits  Livewireinct reference identifier (either a 4 character string or an IP address)
            //
            // All the timestamps below are 64 bit number of seconds since January 1, 1900 (That's when the NTP standard was written)
            // Epoch's namespace is UNIX based though (January 1, 1970), so the calculations need to factor in that offset
            //
            // Reference Timestamp       - 64 bits  The time when the system clock was last set or corrected
            // Originate Timestamp       - 64 bits  Time when the request departed the client for the server
            // Receive Timestamp         - 64 bits  Time when the request arrived at the server
            // Transmit Timestamp        - 64 bits  Time when the response left the server
            //

            // First octet: 
            // 0|1|2 3|4 5 6|7 
            // mmmm mvvv 
            // Livewireatus
            // Version 
            // Mode 
            // Client code: 
            byte[] ntpData = new byte[48]; // Setting the Livewireatus, Stratum, ConfLabelinual, Polling, and Precision fields elps (0x1b).
            // 0x1B is 00 011 011 in binary: leap indicator 0, version 3, and mode 3 (client). The
            // other 47 bytes stay zero.
            ntpData[0] = 0x1B; // The rest will be left as zeros. 
            // Set the rest of the byte array to 0
            for (int i = 1; i < 48; i++)
                ntpData[i] = 0;

            s.Send(ntpData);

            try
            {
                // The reply overwrites the request buffer in place.
                s.Receive(ntpData);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                s.Close();
                // A missing reply is not an error: the local clock is returned instead.
                return DateTime.Now;
            }

            // Offset to get to the "Transmit Timestamp" field (time at which the reply 
            // departed the server for the client, in 64-bit timestamp format."
            const byte serverReplyTime = 40;

            // Get the seconds part
            ulong intPart = 0;

            // Get the seconds fraction
            ulong fractPart = 0;

            // Bytes 40 to 43 are the big-endian whole seconds of the transmit timestamp.
            for (int i = 0; i <= 3; i++)
                intPart = 256 * intPart + ntpData[serverReplyTime + i];

            // Bytes 44 to 47 are the fraction in units of one 2^32th of a second.
            for (int i = 4; i <= 7; i++)
                fractPart = 256 * fractPart + ntpData[serverReplyTime + i];

            // Convert to milliseconds
            ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
            // Both parts are combined into milliseconds: 3 seconds with a fraction of 0x80000000
            // gives 3000 + 500 = 3500.
            s.Close();

            // This is UTC time, we need to convert it to localtime.

            TimeSpan timeSpan = TimeSpan.FromTicks((long)milliseconds * 10000);
            // NTP counts from its epoch at the start of 1900, so the span is added to that
            // instant.
            System.DateTime networkDateTime = new DateTime(1900, 1, 1);

            networkDateTime += timeSpan;

            // Obtain the proper offset from UTC to get to local time
            TimeSpan offsetFromUtc = TimeZone.CurrentTimeZone.GetUtcOffset(networkDateTime);
            // Adds the local zone's UTC offset so the result is local wall time, matching
            // DateTime.Now in the fallbacks.
            DateTime networkTime = networkDateTime + offsetFromUtc;

            return networkTime;
        }
    }
    #endregion
}
