/*
 * Tests the sybeTro licensing helpers: DES serial numbers, RSA activation codes built with
 * PHP_RSA, an HTTP activation round trip, usage dates kept in both the registry and isolated
 * storage, the activation key file, the clock sources and the hardware readers. Most tests first
 * build their own key material, either the fixed DES pair in TestDes or a fresh RSA key from
 * NewKeys. Each then checks that the genuine input passes and that every single altered input
 * gives false or an empty string rather than an exception. The hardware test reads /proc and /sys,
 * so its expected values come from a Linux machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security.Cryptography;
using LicenceServerStandIn;
using Microsoft.Win32;
using sybeTro;
using TimeServerStandIn;
using Xunit;

namespace Tests
{
    public class SybeTroTests
    {
        /// <summary>
        /// Key and IV are exactly eight characters each, since DESFeature throws
        /// ApplicationException for seven or nine. This one shared instance is also the target of
        /// the setter checks further down.
        /// </summary>
        private static readonly DESFeature TestDes = new DESFeature("TestKey1", "TestIv01");

        /// <summary>A fresh RSA key of the test's own, as the decimal numbers RSAKeys holds.</summary>
        private static RSAKeys NewKeys()
        {
            using (var rsa = new RSACryptoServiceProvider(512))
            {
                RSAParameters p = rsa.ExportParameters(true);
                // ExportParameters gives unsigned big-endian bytes, but BigInteger reads
                // little-endian two's complement. So the bytes are reversed and a zero byte is
                // appended to keep the number positive: {0xC3, 0x01} becomes {0x01, 0xC3, 0x00},
                // which is 49921 rather than a negative value.
                Func<byte[], string> number = bigEndian => new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray()).ToString();
                // RSAKeys takes modulus, public exponent and private exponent in that order, each
                // as a decimal string.
                return new RSAKeys(number(p.Modulus), number(p.Exponent), number(p.D));
            }
        }

        /// <summary>
        /// Encrypts with the public exponent and the modulus; the tests decrypt with PrivateKey.
        /// The output is a set of space-separated blocks.
        /// </summary>
        private static string Encrypt(string text, RSAKeys keys) =>
            PHP_RSA.EncryptString(text, BigInteger.Parse(keys.PublicKey), BigInteger.Parse(keys.Modulus), PHP_RSA.MAXBlockSize);

        [Fact]
        public void SerialNumberIsCheckedByItsFormAndKeyword()
        {
            // The plain text is a four-character prefix followed by the product keyword. The
            // checks below change only one thing each time: the keyword, the prefix, an extra
            // trailing character, the key, an empty string and a non-hex string.
            string serial = Cryptography.EncryptDES("07EAPRO", TestDes.Key, TestDes.Iv);
            Assert.True(Certification.VerifySerialNumber(serial, TestDes, "PRO"));
            Assert.False(Certification.VerifySerialNumber(serial, TestDes, "STD"));
            Assert.False(Certification.VerifySerialNumber(Cryptography.EncryptDES("XYZWPRO", TestDes.Key, TestDes.Iv), TestDes, "PRO"));
            Assert.False(Certification.VerifySerialNumber(Cryptography.EncryptDES("07EAPRO!", TestDes.Key, TestDes.Iv), TestDes, "PRO"));
            Assert.False(Certification.VerifySerialNumber(serial, new DESFeature("OtherKey", TestDes.Iv), "PRO"));
            Assert.False(Certification.VerifySerialNumber("", TestDes, "PRO"));
            Assert.False(Certification.VerifySerialNumber("not hex!", TestDes, "PRO"));
        }

        [Fact]
        public void ActivationCodeHoldsOnlyForThisHardwareAndSerial()
        {
            RSAKeys keys = NewKeys();
            // An activation code is the RSA encryption of "B-" plus the hardware string, then
            // "_S-" plus the serial.
            string code = Encrypt("B-CPU42_S-SERIAL-1", keys);
            Assert.True(Certification.VerifyActivationCode("SERIAL-1", code, "CPU42", keys));
            Assert.False(Certification.VerifyActivationCode("SERIAL-1", code, "CPU43", keys));
            Assert.False(Certification.VerifyActivationCode("SERIAL-2", code, "CPU42", keys));
            // A second fresh key pair, so the code cannot be read with it.
            Assert.False(Certification.VerifyActivationCode("SERIAL-1", code, "CPU42", NewKeys()));
            Assert.False(Certification.VerifyActivationCode("SERIAL-1", "", "CPU42", keys));
            // An unparsable private exponent must give false, not throw.
            Assert.False(Certification.VerifyActivationCode("SERIAL-1", code, "CPU42", new RSAKeys(keys.Modulus, keys.PublicKey, "no number")));
            // This text decrypts fine but lacks the B-/S- form.
            Assert.False(Certification.VerifyActivationCode("SERIAL-1", Encrypt("garbage", keys), "CPU42", keys));
        }

        [Fact]
        public void OnlineActivationReachesTheLicenceServerWhichRefuses()
        {
            RSAKeys keys = NewKeys();
            int port = Loopback.FreePort();
            string url = $"http://127.0.0.1:{port}/activate";
            using (var server = new LicenceServer(port))
            {
                Assert.True(Certification.PingServer(url));
                // The server refuses, and NetActivation reports that as an empty string.
                Assert.Equal("", Certification.NetActivation("SERIAL-1", "CPU42", "Product", url, keys));
                string request = Assert.Single(server.Requests);
                Assert.StartsWith("POST /activate ActiveReq=", request);
                // Everything after the first '=' is PHP_RSA blocks made with the public key, so
                // only the private key recovers the form fields.
                string sent = PHP_RSA.DecryptString(request.Substring(request.IndexOf('=') + 1), BigInteger.Parse(keys.PrivateKey), BigInteger.Parse(keys.Modulus));
                Assert.Equal("SN=SERIAL-1&CustomInfo=CPU42&Product=Product", sent);
            }
            // The .invalid top-level domain never resolves, so the ping fails.
            Assert.False(Certification.PingServer("http://no-such-host.invalid/activate"));
            // The server has been disposed, so nothing answers on the port and the result is an
            // empty string.
            Assert.Equal("", Certification.NetActivation("SERIAL-1", "CPU42", "Product", url, keys));
            Assert.Equal("", Certification.NetActivation("SERIAL-1", "CPU42", "Product", url, new RSAKeys("x", "y", "z")));
        }

        [Fact]
        public void UsageRecordKeepsTheEarlierFirstAndTheLaterLastDate()
        {
            // The GUID suffix gives each run its own registry subkey, which the test removes at
            // the end.
            string company = "TestCompany" + Guid.NewGuid().ToString("N"), product = "TestProduct";
            var saved = new SerialNumberInfo { SerialNumber = "SERIAL-1", FirstLogonDate = new DateTime(2020, 1, 2), LastLogonDate = new DateTime(2020, 6, 7) };
            Certification.SaveSerialNumber(company, product, saved);
            Certification.LoadSerialNumber(company, product, out SerialNumberInfo loaded);
            Assert.Equal(saved.SerialNumber, loaded.SerialNumber);
            Assert.Equal(saved.FirstLogonDate, loaded.FirstLogonDate);
            Assert.Equal(saved.LastLogonDate, loaded.LastLogonDate);

            // Without the registry's copy, its defaults (today) meet the isolated storage's dates.
            RegistryKey software = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey("SOFTWARE", true);
            // Deleting only the registry copy leaves the isolated-storage copy in place.
            software.DeleteSubKeyTree(company);
            Certification.LoadSerialNumber(company, product, out loaded);
            // The serial number does not come back without the registry copy.
            Assert.Null(loaded.SerialNumber);
            // The earlier of the two first dates wins, so the saved date from isolated storage
            // survives.
            Assert.Equal(saved.FirstLogonDate, loaded.FirstLogonDate);
            // The later of the two last dates wins, and that is the registry default, SystemTime.
            Assert.Equal(Certification.SystemTime, loaded.LastLogonDate);
            // DeleteSubKeyTree throws on a missing key, so this second delete passing shows that
            // LoadSerialNumber wrote the record back.
            software.DeleteSubKeyTree(company);
        }

        [Fact]
        public void ActivationCodeFileIsSavedAndLoaded()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".key");
            // A missing file yields an empty code instead of an exception.
            Certification.LoadActivationCode(path, out string code);
            Assert.Equal("", code);
            Certification.SaveActivationCode(path, "");
            // Saving an empty code writes no file at all.
            Assert.False(File.Exists(path));
            Certification.SaveActivationCode(path, "123 456 789");
            Certification.LoadActivationCode(path, out code);
            Assert.Equal("123 456 789", code);
            File.Delete(path);
            // A missing folder is not created: the DirectoryNotFoundException reaches the caller.
            Assert.Throws<DirectoryNotFoundException>(() => Certification.SaveActivationCode(Path.Combine(path, "no", "folder"), "123"));
        }

        [Fact]
        public void TrustedDateFallsBackToTheLocalClockAndReadsATimeServer()
        {
            Assert.InRange(Certification.GetDateTimeNow(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
            // SystemTime is a plain settable value until UpdateSystemTimeRecorder resets it to the
            // current time.
            Certification.SystemTime = new DateTime(2001, 1, 1);
            Assert.Equal(new DateTime(2001, 1, 1), Certification.SystemTime);
            Certification.UpdateSystemTimeRecorder();
            Assert.InRange(Certification.SystemTime, DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));

            // A local TimeServer is started, and the answer must fall within two seconds of the
            // local clock.
            using (var timeServer = new TimeServer())
                Assert.InRange(NtpClient.GetNetworkTime(timeServer.EndPoint), DateTime.Now.AddSeconds(-2), DateTime.Now.AddSeconds(2));
            // No answer: the local clock.
            Assert.InRange(NtpClient.GetNetworkTime(new IPEndPoint(IPAddress.Loopback, Loopback.FreePort())), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
        }

        [Fact]
        public void CryptographyHelpersRoundTripAndRefuseOrHandBackWhatTheyCannotRead()
        {
            string des = Cryptography.EncryptDES("hello", "TestKey1", "TestIv01");
            // "hello" is five bytes, which fit in one eight-byte DES block; at two hex digits per
            // byte that gives 16 upper-case digits.
            Assert.Matches("^[0-9A-F]{16}$", des);
            Assert.Equal("hello", Cryptography.DecryptDES(des, "TestKey1", "TestIv01"));
            // A key of the wrong length must not pass the plain text off as cipher text.
            Assert.ThrowsAny<Exception>(() => Cryptography.EncryptDES("hello", "short", "TestIv01"));
            // Text that cannot be decrypted comes back unchanged.
            Assert.Equal("ZZ", Cryptography.DecryptDES("ZZ", "TestKey1", "TestIv01"));

            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                string xml = rsa.ToXmlString(true);
                RSAParameters parameters = rsa.ExportParameters(true);
                // The round trip is checked with all three key forms: XML string, provider, and
                // RSAParameters.
                Assert.Equal("hello", Cryptography.DecryptRSA(Cryptography.EncryptRSA("hello", xml), xml));
                Assert.Equal("hello", Cryptography.DecryptRSA(Cryptography.EncryptRSA("hello", rsa), rsa));
                Assert.Equal("hello", Cryptography.DecryptRSA(Cryptography.EncryptRSA("hello", parameters), parameters));
                Assert.ThrowsAny<Exception>(() => Cryptography.EncryptRSA("hello", "<not a key/>"));
                Assert.ThrowsAny<Exception>(() => Cryptography.DecryptRSA("ZZ", xml));
            }
            // GetMD5 returns the digest as 32 upper-case hex digits.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Cryptography.GetMD5("abc"));

            RSAKeys keys = NewKeys();
            string text = "B-any hardware_S-serial 0123456789";
            string blocks = Encrypt(text, keys);
            // The 34-character text splits into five blocks. It contains spaces of its own, yet
            // the round trip still restores it exactly.
            Assert.Equal(5, blocks.Split(' ').Length);
            Assert.Equal(text, PHP_RSA.DecryptString(blocks, BigInteger.Parse(keys.PrivateKey), BigInteger.Parse(keys.Modulus)));
            // Blocks that cannot be decrypted are handed back as they came in.
            Assert.Equal("12 x", PHP_RSA.DecryptString("12 x", BigInteger.Parse(keys.PrivateKey), BigInteger.Parse(keys.Modulus)));

            Assert.Throws<ApplicationException>(() => new DESFeature("7 chars", "TestIv01"));
            Assert.Throws<ApplicationException>(() => new DESFeature("TestKey1", "9 chars!!"));
            var feature = TestDes;
            // The property setters apply the same length rule as the constructor.
            Assert.Throws<ApplicationException>(() => feature.Key = "");
            Assert.Throws<ApplicationException>(() => feature.Iv = "123456789");
        }

        [Fact]
        public void HardwareInfoReadsThisMachine()
        {
            ulong memTotal = ulong.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            // /proc/meminfo reports kB, so GetTotalPhysicalMemory should return bytes: 16384 kB
            // would give "16777216".
            Assert.Equal((memTotal * 1024).ToString(), HardwareInfo.GetTotalPhysicalMemory());
            Assert.Matches("^[0-9A-F]{16}$", HardwareInfo.GetCPUID());
            Assert.Equal(Environment.UserName, HardwareInfo.GetUserName());
            Assert.Contains(HardwareInfo.GetSystemType(), new[] { "x64-based PC", "ARM64-based PC" });
            Assert.Equal(Dns.GetHostName(), HardwareInfo.GetComputerName());
            var macs = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Select(n => string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))));
            // A MAC address is written as upper-case hex pairs joined by colons, and must belong
            // to an interface that is up.
            Assert.Contains(HardwareInfo.GetMoAddress(), macs);
            var volumes = HardwareInfo.EnumHDVolume();
            // The root volume's serial is eight hex digits; an unknown drive gives an empty
            // string.
            Assert.Matches("^[0-9A-F]{8}$", volumes["/"]);
            Assert.Equal(volumes["/"], HardwareInfo.GetHDVolSN("/"));
            Assert.Equal("", HardwareInfo.GetHDVolSN("Q:"));

            // Returns a file's trimmed text, or null when the file is missing or blank.
            Func<string, string> fact = path => File.Exists(path) && File.ReadAllText(path).Trim() != "" ? File.ReadAllText(path).Trim() : null;
            Assert.Equal(fact("/sys/class/dmi/id/board_serial") ?? "", HardwareInfo.GetMB_SN());
            Assert.Equal(fact("/sys/class/dmi/id/product_serial") ?? "", HardwareInfo.GetBIOS_SN());
            // Brand and model fall back to "unknow" rather than an empty string.
            Assert.Equal(fact("/sys/class/dmi/id/sys_vendor") ?? "unknow", HardwareInfo.GetComputerBrand());
            Assert.Equal(fact("/sys/class/dmi/id/product_name") ?? "unknow", HardwareInfo.GetComputerModel());
            string disk = Directory.GetDirectories("/sys/block").FirstOrDefault(b => Directory.Exists(b + "/device"));
            // The disk serial is taken from the first block device that has a device folder, tried
            // first at serial and then at device/serial.
            Assert.Equal(fact(disk + "/serial") ?? fact(disk + "/device/serial") ?? "", HardwareInfo.GetHardDiskID() ?? "");
            // The model, however, comes from the last such block device.
            Assert.Equal(fact(Directory.GetDirectories("/sys/block").Last(b => Directory.Exists(b + "/device")) + "/device/model"), HardwareInfo.GetHDModel());
        }
    }
}
