/*
 * Keeps a product's licensing state: a serial number plus first and last use dates, stored in both
 * the machine-wide registry and machine-scoped isolated storage. On load the two copies are merged
 * so the earliest first date and the latest last date win. A serial is checked by DES-decrypting
 * it, and an activation code by RSA-decrypting it and matching the hardware and serial text
 * inside. Activation codes are read from or written to a file, or requested online by posting an
 * RSA-encrypted request to a verification URL. Dates come from a cached clock that prefers a
 * network time server and falls back to the local clock.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using Microsoft.Win32;
using System.Numerics;
using System.Globalization;

namespace sybeTro
{
    /// <summary>
    /// 認證類
    /// </summary>
    public class Certification
    {
        /// <summary>
        /// Key and IV used for the stored dates; DES needs each to be exactly eight ASCII
        /// characters, the same rule DESFeature enforces.
        /// </summary>
        private const string _DESDefaultKey = "KeyHere1";
        private const string _DESDefauleIv = "IvHere01";
        /// <summary>
        /// Dates are stored as eight-digit year-month-day text and parsed back with the same format
        /// and culture, so a saved date reads back as the same day.
        /// </summary>
        private const string _DateTimeFormat = "yyyyMMdd";
        private static IFormatProvider _ifp = new CultureInfo("en-US", true);

        /// <summary>
        /// DateTime(1, 1, 1) marks the cache as "not yet fetched" for the SystemTime getter.
        /// </summary>
        private static DateTime _systemTime = new DateTime(1, 1, 1);
        public static DateTime SystemTime
        {
            get
            {
                // The first read calls GetDateTimeNow, which may ping and query a time server, so
                // the first access can block for many seconds. Later reads reuse the cached value
                // until it is set or refreshed.
                if (_systemTime == new DateTime(1, 1, 1))
                {
                    _systemTime = GetDateTimeNow();
                }
                return _systemTime;
            }
            set
            {
                _systemTime = value;
            }
        }

        /// <summary>
        /// Forces a fresh clock read, which replaces the default dates the load methods give to
        /// records that have none stored.
        /// </summary>
        public static void UpdateSystemTimeRecorder()
        {
            SystemTime = GetDateTimeNow();
        }

        /// <summary>
        /// 讀取序號
        /// </summary>
        /// <param name="SNInfo"></param>
        public static void LoadSerialNumber(string compName, string productName, out SerialNumberInfo SNInfo)
        {
            SNInfo = new SerialNumberInfo();

            // Both readers start their dates at SystemTime, so a source with no stored date
            // contributes the current day and does not pull the merged result off.
            SerialNumberInfo SNInfo_1 = LoadSNFromRegister(compName, productName);
            // The isolated storage record holds only the two dates, never a serial, so the serial
            // comes from the registry result alone.
            SerialNumberInfo SNInfo_2 = LoadSNFromIsolatedStorage(compName, productName);

            // 系統不同產品名應該給予一樣的序號
            SNInfo.SerialNumber = SNInfo_1.SerialNumber;
            // 使用較早安裝時間
            SNInfo.FirstLogonDate = DateTime.Compare(SNInfo_1.FirstLogonDate, SNInfo_2.FirstLogonDate) < 0 ?
              SNInfo_1.FirstLogonDate : SNInfo_2.FirstLogonDate;
            // For example, if the registry's last use is day 20 and storage's is day 10, day 20 is
            // kept, while the first date takes the smaller of the two values.
            SNInfo.LastLogonDate = DateTime.Compare(SNInfo_1.LastLogonDate, SNInfo_2.LastLogonDate) > 0 ?
              SNInfo_1.LastLogonDate : SNInfo_2.LastLogonDate;
        }

        /// <summary>
        /// 儲存序號
        /// </summary>
        /// <param name="SNInfo"></param>
        public static void SaveSerialNumber(string compName, string productName, SerialNumberInfo SNInfo)
        {
            // The registry is written first, then isolated storage. Both get the same encrypted
            // dates, but only the registry gets the serial. Exceptions from either write reach the
            // caller.
            SaveSNFromRegister(compName, productName, SNInfo);
            SaveSNToIsolatedStorage(compName, productName, SNInfo);
        }

        /// <summary>
        /// 讀取啟動碼
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="activationCode"></param>
        public static void LoadActivationCode(string filePath, out string activationCode)
        {
            // A missing file is not an error: the builder stays empty and the out value becomes an
            // empty string.
            StringBuilder sbActivationCode = new StringBuilder("");
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    FileStream stmActivationCode = File.OpenRead(filePath);
                    try
                    {
                        // The buffer is the full file length, so the first Read normally fills it
                        // and the next Read returns 0, which ends the loop.
                        byte[] fileBytes = new byte[stmActivationCode.Length];
                        UTF8Encoding encoder = new UTF8Encoding(true);
                        while (stmActivationCode.Read(fileBytes, 0, fileBytes.Length) > 0) // 最後的迴圈要讀到0個，是為了確保欄位長度正確
                        {
                            sbActivationCode.Append(encoder.GetString(fileBytes));
                        }
                    }
                    finally
                    {
                        stmActivationCode.Dispose();
                    }
                }
                // Trim strips surrounding whitespace and line breaks from the file text.
                activationCode = sbActivationCode.ToString().Trim();
            }
            catch (FileNotFoundException fe)
            {
                // Errors are shown in a message box instead of being thrown, and the out value is
                // still set, so callers always get a non-null string.
                MessageBox.Show(fe.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                activationCode = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                activationCode = "";
            }
        }

        /// <summary>
        /// 儲存啟動碼
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="activationCode"></param>
        public static void SaveActivationCode(string filePath, string activationCode)
        {
            // A null or empty code writes nothing and leaves any existing file untouched.
            if (string.IsNullOrEmpty(activationCode))
            {
                return;
            }

            // FileMode.Create replaces any existing file, so it holds only the latest code.
            FileStream stmActivationCode = new FileStream(filePath, FileMode.Create);
            try
            {
                BinaryWriter bnryWtr = new BinaryWriter(stmActivationCode);

                // Encoding.UTF8.GetBytes adds no byte-order mark, so the file holds only the code
                // bytes, which LoadActivationCode reads back and trims.
                byte[] fileBytes = Encoding.UTF8.GetBytes(activationCode);
                bnryWtr.Write(fileBytes);

                bnryWtr.Close();

                stmActivationCode.Close();
            }
            catch (FileNotFoundException fe)
            {
                // Failures are only shown to the user, so the caller cannot tell whether the write
                // happened.
                MessageBox.Show(fe.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 驗證本地端序號
        /// </summary>
        /// <param name="serialNum"></param>
        /// <param name="DESKey"></param>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public static bool VerifySerialNumber(string serialNum, DESFeature DESKey, string keyword)
        {
            // A null or empty serial fails before any decryption is attempted.
            if (string.IsNullOrEmpty(serialNum))
            {
                return false;
            }

            // 取得序號中記錄的資訊
            string unlockInfo = Cryptography.DecryptDES(serialNum, DESKey.Key, DESKey.Iv);
            int today = 0;
            // The check passes only when the decrypted text is exactly seven characters, ends with
            // keyword, and the prefix before it parses as hexadecimal. For example, with keyword
            // "XYZ", "1A2BXYZ" passes but "1G2BXYZ" fails. The parsed number is not checked
            // further. DecryptDES returns its input unchanged on failure, so a serial that cannot
            // be decrypted is tested as written.
            if (unlockInfo.Length == 7 && unlockInfo.Substring(unlockInfo.Length - keyword.Length) == keyword && int.TryParse(unlockInfo.Substring(0, unlockInfo.Length - keyword.Length), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out today))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 驗證啟動碼
        /// </summary>
        /// <param name="serialNum"></param>
        /// <param name="activationCode"></param>
        /// <param name="hardwareInfo"></param>
        /// <param name="activeRSA"></param>
        /// <returns></returns>
        public static bool VerifyActivationCode(string serialNum, string activationCode, string hardwareInfo, RSAKeys activeRSA)
        {
            // An empty code fails at once.
            if (string.IsNullOrEmpty(activationCode))
            {
                return false;
            }

            BigInteger d;
            BigInteger n;
            // RSAKeys carries decimal strings; if either one fails to parse, the code is rejected
            // instead of throwing.
            if (!BigInteger.TryParse(activeRSA.PrivateKey, out d) || !BigInteger.TryParse(activeRSA.Modulus, out n))
            {
                return false;
            }

            // Decrypts with the private exponent and modulus. The plain text is expected to hold
            // "B-", the hardware id, "_S-" and then the serial.
            string applyReq = PHP_RSA.DecryptString(activationCode, d, n);
            string hardware_ID = "";
            string serial_num = "";
            try
            {
                // The hardware id is the text between "B-" and "_S-", and the serial is everything
                // after "_S-". For example, "B-HW01_S-SN77" gives "HW01" and "SN77". An exception
                // from Substring is swallowed and leaves both strings empty.
                hardware_ID = applyReq.Substring(applyReq.IndexOf("B-") + 2, applyReq.IndexOf("_S-") - applyReq.IndexOf("B-") - 2);
                serial_num = applyReq.Substring(applyReq.IndexOf("_S-") + 3);
            }
            catch (Exception)
            {
            }

            // True only when both parts equal the expected values exactly, compared as
            // case-sensitive ordinal strings.
            if (hardware_ID == hardwareInfo)
            {
                if (serial_num == serialNum)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 網路啟動
        /// </summary>
        /// <param name="serialNum"></param>
        /// <param name="hardwareInfo"></param>
        /// <param name="productName"></param>
        /// <param name="verifyWeb"></param>
        /// <param name="webRSA"></param>
        /// <returns></returns>
        public static string NetActivation(string serialNum, string hardwareInfo, string productName, string verifyWeb, RSAKeys webRSA)
        {
            // Returns an empty string when no network is up, when the key strings do not parse, or
            // when the exchange yields nothing decryptable.
            string activationCode = "";

            bool bolNetConnected = NetworkInterface.GetIsNetworkAvailable();
            if (bolNetConnected)
            {
                BigInteger publicKeyNum;
                BigInteger nNum;
                // PublicKey and Modulus are used both to encrypt the request and to decrypt the
                // reply.
                if (!BigInteger.TryParse(webRSA.PublicKey, out publicKeyNum) || !BigInteger.TryParse(webRSA.Modulus, out nNum))
                {
                    return activationCode;
                }

                string url = verifyWeb;
                // The fields are joined in query-string form exactly as given, with no escaping
                // applied.
                string requestMsg = "SN=" + serialNum + "&CustomInfo=" + hardwareInfo + "&Product=" + productName;
                // The request is encrypted in seven-character blocks, giving space-separated
                // decimal numbers sent as the ActiveReq form field.
                string postData = "ActiveReq=" + PHP_RSA.EncryptString(requestMsg, publicKeyNum, nNum, 7);
                WebRequest spReq = WebRequest.Create(url);

                spReq.ContentType = "application/x-www-form-urlencoded";
                spReq.Method = "POST";
                spReq.Timeout = 30 * 1000;

                byte[] paramData = Encoding.ASCII.GetBytes(postData);
                Stream requestStm = null;
                try
                {
                    spReq.ContentLength = paramData.Length;
                    requestStm = spReq.GetRequestStream();
                    requestStm.Write(paramData, 0, paramData.Length);
                }
                catch (WebException webEx)
                {
                    // A failure while sending is only shown to the user; the method still goes on
                    // to GetResponse.
                    MessageBox.Show(webEx.Message);
                }
                finally
                {
                    if (requestStm != null)
                    {
                        requestStm.Close();
                    }
                }

                string respText = "";
                try
                {
                    WebResponse spResp = spReq.GetResponse();
                    StreamReader responseStm = new StreamReader(spResp.GetResponseStream());
                    respText = responseStm.ReadToEnd().Trim();

                    responseStm.Close();
                }
                catch (WebException webEx)
                {
                    // If the response fails, respText stays empty, and DecryptString of "" returns
                    // "" because its one empty block fails to parse, so the result is empty.
                    MessageBox.Show(webEx.Message);
                }

                // The reply is decrypted with the same public exponent and modulus used for the
                // request.
                activationCode = PHP_RSA.DecryptString(respText.Trim(), publicKeyNum, nNum);
            }
            return activationCode;
        }

        /// <summary>
        /// 檢查伺服器是否開啟
        /// </summary>
        /// <param name="verifyWeb"></param>
        /// <returns></returns>
        public static bool PingServer(string verifyWeb)
        {
            // True only when an ICMP echo to the host part of verifyWeb succeeds within 30
            // seconds. Any exception, such as a string too short for the Substring calls, gives
            // false.
            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();

            // Use the default Ttl value which is 128,
            // but change the fragmentation behavior.
            options.DontFragment = true;

            // Create a buffer of 32 bytes of data to be transmitted.
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 30 * 1000;
            try
            {
                // 取得 http:// 之後的網址
                string address = verifyWeb.Substring("http//".Length + 1, verifyWeb.Length - 7);
                // 取得第一個'/'或':'(連接埠不是主機名稱的一部分)
                int pos = address.IndexOfAny(new[] { '/', ':' });
                // trim 後的網址
                string pingWeb = address.Substring(0, (pos == -1) ? address.Length : pos);
                // address is verifyWeb with its first seven characters dropped, the length of an
                // http scheme prefix with its colon and two slashes. pingWeb keeps only the text
                // before the first slash or colon, so a host followed by ":8080/path" reduces to
                // the bare host.
                Console.WriteLine(address + "\r\n" + pingWeb);

                PingReply reply = pingSender.Send(pingWeb, timeout, buffer, options);

                if (reply.Status == IPStatus.Success)
                {
                    Console.WriteLine("Ping was successful.");
                    return true;
                }
                else
                {
                    Console.WriteLine("Ping failed.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 如果網路開啟使用時間伺服器時間
        /// 反之則使用DateTime.Now
        /// </summary>
        /// <returns></returns>
        public static DateTime GetDateTimeNow()
        {
            DateTime now;
            // The && skips the ping when no interface is up. Network time is used only when the
            // time host also answers the ping.
            bool bolNetCh = NetworkInterface.GetIsNetworkAvailable() && PingServer("http://time.stdtime.gov.tw");
            if (bolNetCh)
            {
                // NtpClient returns local time and falls back to DateTime.Now itself when no reply
                // arrives, so both branches yield local clock values.
                now = NtpClient.GetNetworkTime("time.stdtime.gov.tw");
            }
            else
            {
                now = DateTime.Now;
            }
            return now;
        }

        #region 讀寫序號
        /// <summary>
        /// 隔離存儲區讀取序號
        /// </summary>
        /// <returns></returns>
        private static SerialNumberInfo LoadSNFromIsolatedStorage(string compName, string productName)
        {
            // The folder and the set.xml name must match SaveSNToIsolatedStorage, which builds the
            // same path.
            string folder = compName + "/" + productName;
            // 預設讀序號內容
            SerialNumberInfo SNInfo = new SerialNumberInfo();
            // Dates default to SystemTime, so a missing file or element merges harmlessly in
            // LoadSerialNumber.
            SNInfo.LastLogonDate = SNInfo.FirstLogonDate = SystemTime;
            

            // 取得隔離存儲區
            IsolatedStorageFile iStorageFile;
            try
            {
                // The machine-scoped store is shared by all users on the machine, which matches
                // the local-machine registry copy.
                iStorageFile = IsolatedStorageFile.GetMachineStoreForDomain();
            }
            catch (IsolatedStorageException ise)
            {
                throw ise;
            }

            // No folder means nothing has been saved yet, so the defaults are returned.
            if (!iStorageFile.DirectoryExists(folder))
            {
                return SNInfo;
            }

            if (iStorageFile.FileExists(folder + "/set.xml"))
            {
                IsolatedStorageFileStream setRead = new IsolatedStorageFileStream(folder + "/set.xml", FileMode.Open, iStorageFile);
               

                try
                {
                    var set = XDocument.Load(setRead);


                    XElement xFD = set.Element("Root").Element("FD");
                    if (xFD != null)
                    {
                        // Stored values are DES-encrypted year-month-day text. If decryption
                        // fails, DecryptDES hands back the stored hex, which then fails the date
                        // parse.
                        string sawDatetime = Cryptography.DecryptDES(xFD.Value, _DESDefaultKey, _DESDefauleIv);
                        if (!string.IsNullOrEmpty(sawDatetime))
                        {
                            // TryParseExact sets its out argument to DateTime.MinValue when
                            // parsing fails, so an unparsable value replaces the default instead
                            // of leaving it. That MinValue then wins the earliest-date comparison
                            // in LoadSerialNumber.
                            DateTime.TryParseExact(sawDatetime, _DateTimeFormat, _ifp, DateTimeStyles.None, out SNInfo.FirstLogonDate);
                        }
                    }

                    XElement xLD = set.Element("Root").Element("LD");
                    if (xLD != null)
                    {
                        string walkDatetime = Cryptography.DecryptDES(xLD.Value, _DESDefaultKey, _DESDefauleIv);
                        if (!string.IsNullOrEmpty(walkDatetime))
                        {
                            DateTime.TryParseExact(walkDatetime, _DateTimeFormat, _ifp, DateTimeStyles.None, out SNInfo.LastLogonDate);
                        }
                    }

                }
                catch (System.Xml.XmlException)
                {
                }

                // Malformed XML is ignored, and any dates read before the error are kept.
                setRead.Close();
            }

            iStorageFile.Close();

            return SNInfo;
        }

        /// <summary>
        /// 登錄檔讀取序號
        /// </summary>
        /// <returns></returns>
        private static SerialNumberInfo LoadSNFromRegister(string compName, string productName)
        {
            // 預設讀序號內容
            SerialNumberInfo SNInfo = new SerialNumberInfo();
            // Defaults match the isolated storage reader, so the merge treats missing registry
            // data the same way.
            SNInfo.LastLogonDate = SNInfo.FirstLogonDate = SystemTime;
           

            // 因為使用 SharpDevelop 的關係，當開啟Application 取得 
            // RegistryKey 一直為 null 所以重新開啟
            RegistryKey AppRk;
            // 取得本機位元數
            if (Environment.Is64BitOperatingSystem)
            {
                // The view is chosen to match the OS bitness, so a 32-bit process on 64-bit
                // Windows reaches the 64-bit SOFTWARE key rather than its redirected copy.
                AppRk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // SOFTWARE is opened writable, and CreateSubKey creates each missing level, so
                // even reading creates compName, productName and Altitude and needs write access
                // to the local machine hive.
                AppRk = AppRk.OpenSubKey(@"SOFTWARE", true).CreateSubKey(compName).CreateSubKey(productName).CreateSubKey("Altitude");
            }
            else
            {
                AppRk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                AppRk = AppRk.OpenSubKey(@"SOFTWARE", true).CreateSubKey(compName).CreateSubKey(productName).CreateSubKey("Altitude");
            }

            if (AppRk != null)
            {
                // Unknown value names are ignored. SerialName is stored as plain text; FD and LD
                // are encrypted the same way as in isolated storage.
                foreach (string valueName in AppRk.GetValueNames())
                {
                    switch (valueName)
                    {
                        case "SerialName":
                            // 加密序號
                            SNInfo.SerialNumber = AppRk.GetValue(valueName).ToString();
                            break;
                        case "FD":
                            // 第一次使用日期
                            string sawDatetime = Cryptography.DecryptDES(AppRk.GetValue(valueName).ToString(), _DESDefaultKey, _DESDefauleIv);
                            if (String.IsNullOrEmpty(sawDatetime))
                            {
                                break;
                            }
                            // As in the isolated storage reader, a failed parse leaves
                            // DateTime.MinValue in the field.
                            DateTime.TryParseExact(sawDatetime, _DateTimeFormat, _ifp, DateTimeStyles.None, out SNInfo.FirstLogonDate);
                            break;
                        case "LD":
                            // 最後一次使用日期
                            string walkDatetime = Cryptography.DecryptDES(AppRk.GetValue(valueName).ToString(), _DESDefaultKey, _DESDefauleIv);
                            if (String.IsNullOrEmpty(walkDatetime))
                            {
                                break;
                            }
                            DateTime.TryParseExact(walkDatetime, _DateTimeFormat, _ifp, DateTimeStyles.None, out SNInfo.LastLogonDate);
                            break;
                    }
                }
                AppRk.Close();
            }
            return SNInfo;
        }

        /// <summary>
        /// 隔離存儲區儲存序號
        /// </summary>
        /// <param name="SNInfo"></param>
        private static void SaveSNToIsolatedStorage(string compName, string productName, SerialNumberInfo SNInfo)
        {
            // Same folder and file names as LoadSNFromIsolatedStorage.
            string folder = compName + "/" + productName;
            // 取得隔離存儲區
            IsolatedStorageFile iStorageFile;
            try
            {
                iStorageFile = IsolatedStorageFile.GetMachineStoreForDomain();
            }
            catch (IsolatedStorageException ise)
            {
                throw ise;
            }

            if (!iStorageFile.DirectoryExists(folder))
            {
                iStorageFile.CreateDirectory(folder);
            }
            // 第一次登入日 
            string firstLogonDateStr = null;
            // Fixed DES key and IV: the eight-character date text pads to 16 bytes, stored as 32
            // hex characters.
            firstLogonDateStr = Cryptography.EncryptDES(SNInfo.FirstLogonDate.ToString(_DateTimeFormat, _ifp), _DESDefaultKey, _DESDefauleIv);
            // 最後一次登入日 
            string lastLogonDateStr = null;
            lastLogonDateStr = Cryptography.EncryptDES(SNInfo.LastLogonDate.ToString(_DateTimeFormat, _ifp), _DESDefaultKey, _DESDefauleIv);

            // Only FD and LD are written here; the serial goes to the registry alone.
            XDocument set = new XDocument(new XComment("solvoNor PaintMT Application Data"),
                new XElement("Root",
                new XElement("FD", firstLogonDateStr),
                new XElement("LD", lastLogonDateStr)
                ));

            // FileMode.Create replaces the previous set.xml completely.
            using (IsolatedStorageFileStream setWrite = new IsolatedStorageFileStream(compName + "/" + productName + @"/set.xml", FileMode.Create, iStorageFile))
            {
                set.Save(setWrite);
            }

            iStorageFile.Close();
        }

        /// <summary>
        /// 登錄檔儲存序號
        /// </summary>
        /// <param name="compName"></param>
        /// <param name="productName"></param>
        /// <param name="SNInfo"></param>
        private static void SaveSNFromRegister(string compName, string productName, SerialNumberInfo SNInfo)
        {
            // 記錄目前軟體安裝時間於 機碼中
            // 因為使用 SharpDevelop 的關係，當開啟Application 取得 
            // RegistryKey 一直為 null 所以重新開啟
            // 目前使用 LocalMachine 因為程式使用隔離存儲區 使用者無關
            RegistryKey AppRk;
            // 取得本機位元數
            if (Environment.Is64BitOperatingSystem)
            {
                AppRk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                AppRk = AppRk.OpenSubKey(@"SOFTWARE", true).CreateSubKey(compName).CreateSubKey(productName).CreateSubKey("Altitude");
            }
            else
            {
                AppRk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                AppRk = AppRk.OpenSubKey(@"SOFTWARE", true).CreateSubKey(compName).CreateSubKey(productName).CreateSubKey("Altitude");
            }

            if (AppRk != null)
            {
                // A null serial leaves any stored SerialName in place, so saving only the dates
                // does not erase it.
                if (SNInfo.SerialNumber != null)
                {
                    // 序號
                    AppRk.SetValue("SerialName", SNInfo.SerialNumber);
                }
                // 第一次登入日
                string firstLogonDateStr = Cryptography.EncryptDES(SNInfo.FirstLogonDate.ToString(_DateTimeFormat, _ifp), _DESDefaultKey, _DESDefauleIv);
                // Both dates are rewritten on every save, so the merged values from
                // LoadSerialNumber become the stored ones.
                AppRk.SetValue("FD", firstLogonDateStr);
                // 最後一次登入日
                string lastLogonDateStr = Cryptography.EncryptDES(SNInfo.LastLogonDate.ToString(_DateTimeFormat, _ifp), _DESDefaultKey, _DESDefauleIv);
                AppRk.SetValue("LD", lastLogonDateStr);

                AppRk.Close();
            }
        }
        #endregion
    }
}
