/*
 * Runs the start-up licence check in a fixed order. It prints the hardware facts, stamps and saves
 * the usage record, then tries the activation code stored in the file. Only if that code fails
 * does it ask the licence server, and it keeps the server's answer only after it verifies. The
 * exit code is 0 when activated, 1 when not activated and 2 on a wrong argument count.
 */
using System;
using sybeTro;

// What a product does at start with sybeTro: read this machine's hardware id, update the usage
// record, check the activation code file, and when that fails ask the licence server.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 8)
        {
            Console.WriteLine("usage: LicensingExample <company> <product> <serial> <activation code file> <RSA modulus> <RSA public exponent> <RSA private exponent> <licence server URL>");
            return 2;
        }
        string company = args[0], product = args[1], serial = args[2], codeFile = args[3], url = args[7];
        // The three RSA values come from the command line in the order the usage line gives:
        // modulus, public exponent, private exponent.
        var keys = new RSAKeys(args[4], args[5], args[6]);

        // The processor id is the hardware id; the same value goes to both verifications and to
        // the network activation, so a code is checked against this machine's processor.
        string hardwareId = HardwareInfo.GetCPUID();
        Console.WriteLine($"hardware id (processor): {hardwareId}");
        Console.WriteLine($"computer {HardwareInfo.GetComputerName()}, user {HardwareInfo.GetUserName()}, {HardwareInfo.GetSystemType()}, memory {HardwareInfo.GetTotalPhysicalMemory()} bytes");
        Console.WriteLine($"network adapter {HardwareInfo.GetMoAddress()}, disk {HardwareInfo.GetHardDiskID()}, volume / {HardwareInfo.GetHDVolSN("/")}");

        // The loaded record supplies FirstLogonDate, printed below; only SerialNumber and
        // LastLogonDate are overwritten before the record is saved back.
        Certification.LoadSerialNumber(company, product, out SerialNumberInfo record);
        record.SerialNumber = serial;
        record.LastLogonDate = Certification.SystemTime;
        Certification.SaveSerialNumber(company, product, record);
        Console.WriteLine($"usage record saved: first use {record.FirstLogonDate:yyyy-MM-dd}, last use {record.LastLogonDate:yyyy-MM-dd}");

        Certification.LoadActivationCode(codeFile, out string code);
        if (!Certification.VerifyActivationCode(serial, code, hardwareId, keys))
        {
            Console.WriteLine($"no valid activation code in {codeFile}; asking {url}");
            // The server's answer is verified like the file's code, so a code that fails
            // verification is never written to the file.
            code = Certification.NetActivation(serial, hardwareId, product, url, keys);
            if (!Certification.VerifyActivationCode(serial, code, hardwareId, keys))
            {
                Console.WriteLine("not activated");
                return 1;
            }
            Certification.SaveActivationCode(codeFile, code);
        }
        Console.WriteLine("activated");
        return 0;
    }
}
