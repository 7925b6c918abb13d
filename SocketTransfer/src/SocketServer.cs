/*
 * Runs a TCP server that accepts up to five clients and receives segment files from them into a
 * temporary directory. StartListen binds the socket and starts a single pending accept, and
 * OnClientConnect re-arms that accept each time it completes. OnClientConnect puts each accepted
 * socket in the first free slot of workSockets and queues WaitForData, which reads one
 * comma-separated message, acts on it, then queues itself again for the next message. "C" messages
 * handle connection tests, disconnects, file-count announcements and notifications, while "B"
 * messages carry a byte length and file name followed by that many raw bytes. IsFileTransferMode,
 * FileTransferCount and FileReceiveCount are shared by every client's receive loop.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace SocketTransfer {
    /// <summary>
    /// 接收來自SocketClient的檔案
    /// </summary>
    public class SocketServer {
        // 設定同時最大連線量
        private const int maxClientCount = 5;
        /// <summary>
        /// Server主IP Endpoint
        /// </summary>
        private IPEndPoint ipEndPoint;
        /// <summary>
        /// Server主要Socket
        /// </summary>
        private Socket mainSocket;
        /// <summary>
        /// 工作Sockets
        /// </summary>
        private Socket[] workSockets;
        /// <summary>
        /// 監聽IP
        /// </summary>
        private IPAddress serverIPAddress;
        /// <summary>
        /// 監聽port
        /// </summary>
        private int serverPort;
        /// <summary>
        /// 是否為檔案傳輸模式
        /// </summary>
        public bool IsFileTransferMode { get; set; }
        /// <summary>
        /// 檔案傳輸計數器
        /// </summary>
        public int FileTransferCount { get; set; }
        /// <summary>
        /// 檔案接收計數器
        /// </summary>
        public int FileReceiveCount { get; set; }
        /// <summary>
        /// 接收檔案暫存(路徑)
        /// </summary>
        public string ReceiveFileTempPath { get; set; }
        /// <summary>
        /// 新版本
        /// </summary>
        public string NewVersion { get; set; }
        /// <summary>
        /// 單支Segment檔完成
        /// </summary>
        public event ReceiveSegmentFileFinishHandler ReceiveSegmentFileFinish;
        /// <summary>
        /// 接收檔案作業失敗
        /// </summary>
        public event ReceiveFileFailHandler ReceiveFileFail;
        /// <summary>
        /// 收到Client端訊息
        /// </summary>
        public event ReceiveClientNotifyHandler ReceiveClientNotify;

        /// <summary>
        /// SocketSever建構子
        /// </summary>
        /// <param name="ip">IP位址</param>
        /// <param name="port">Port</param>
        /// <param name="receiveFileTempPath">接收來自Client端的檔案，暫存位置(路徑)</param>
        public SocketServer(string ip, int port, string receiveFileTempPath) {
            try {
                if (!IPAddress.TryParse(ip, out serverIPAddress)) {
                    throw new Exception("IP Address 格式不正確");
                }
                serverPort = port;
                // Each array index is a channel number; FindEmptyChannel reuses a slot once its
                // socket is null or no longer connected.
                workSockets = new Socket[maxClientCount];
                ReceiveFileTempPath = receiveFileTempPath;
                // The trailing backslash lets GetReceiveFilePath append a file name directly, so
                // "D:\tmp" becomes "D:\tmp\".
                if (!ReceiveFileTempPath.EndsWith("\\")) {
                    ReceiveFileTempPath += "\\";
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 停止監聽
        /// </summary>
        public void StopListen() {
            // StopListen must follow StartListen. Setting the field to null afterwards is what
            // makes OnClientConnect stop re-arming the accept.
            mainSocket.Close();
            mainSocket.Dispose();
            mainSocket = null;
        }

        /// <summary>
        /// 開始監聽
        /// </summary>
        public void StartListen() {
            try {
                mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ipEndPoint = new IPEndPoint(serverIPAddress, serverPort);
                mainSocket.Bind(ipEndPoint);
                mainSocket.Listen(-1);
                // Only one accept is outstanding at a time, and the finally block in
                // OnClientConnect starts the next one.
                mainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 當有Client連線
        /// </summary>
        /// <param name="asyn"></param>
        private void OnClientConnect(IAsyncResult asyn) {
            try {
                //檢查是否已關閉連線
                if (mainSocket == null) {
                    // After StopListen the pending accept still completes, and this return skips
                    // EndAccept. The finally block then sees a null mainSocket and does not accept
                    // again.
                    return;
                }
                Socket workSocket = mainSocket.EndAccept(asyn);
                int EmptyChannel = FindEmptyChannel();//檢查是否有空的workSocket
                // When all five slots hold connected sockets, the new client is closed
                // immediately, but accepting continues through the finally block.
                if (EmptyChannel == -1) {//所有channel 已用盡
                    workSocket.Close();
                    return;
                }

                workSockets[EmptyChannel] = workSocket;
                workSocket = null;
                // Queueing the receive instead of calling it lets this callback return, so the
                // next BeginAccept starts right away. The slot keeps its own reference to the
                // socket.
                ThreadPool.QueueUserWorkItem(state => WaitForData((Socket)state), workSockets[EmptyChannel]);//在執行緒集區接收，才能繼續接受下一個Client

            } catch (ObjectDisposedException) {
                return;
            } catch (System.Net.Sockets.SocketException) {
                return;
            } catch (Exception) {
                return;
            } finally {
                // Copying the field to a local means a concurrent StopListen that nulls it cannot
                // cause a NullReferenceException between the check and the call. An
                // ObjectDisposedException from an already closed socket is ignored.
                Socket listenSocket = mainSocket;//StopListen可能同時關閉mainSocket
                if (listenSocket != null) {
                    try {
                        listenSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
                    } catch (ObjectDisposedException) {
                    }
                }
            }
        }

        /// <summary>
        /// 檢查是否有空的Socket可用
        /// </summary>
        /// <returns></returns>
        private int FindEmptyChannel() {
            try {
                for (int i = 0; i < maxClientCount; i++) {
                    // The first match wins, so if slots 0 and 2 are free the method returns 0.
                    if (workSockets[i] == null || (!workSockets[i].Connected)) {
                        return i;
                    }
                }
                return -1;
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 等待Clinet送訊息過來，接收成功時作進一步處理；接收失敗時呼叫失敗事件
        /// </summary>
        /// <param name="soc"></param>
        public void WaitForData(Socket soc) {
            try {
                if (!soc.Connected) {
                    return;
                }
                // One receive of at most 275 bytes is treated as the whole message text. Any bytes
                // beyond that stay in the socket for a later read.
                byte[] infoByte = new byte[275];
                // BeginReceive followed at once by EndReceive blocks this thread-pool thread until
                // data arrives.
                IAsyncResult resultInfoByte = soc.BeginReceive(infoByte, 0, infoByte.Length,
                                           SocketFlags.None,
                                           null, null);
                int infoCount = soc.EndReceive(resultInfoByte);
                string infoStr = Encoding.UTF8.GetString(infoByte, 0, infoCount);
                // Zero bytes means the peer closed the connection. Closing the socket makes
                // Connected false, so the slot can be reused.
                if (string.IsNullOrEmpty(infoStr)) {//沒有收到資料表示Client已斷線，停止接收並釋出channel
                    soc.Close();
                    ReceiveFileFail();
                    return;
                }
                string[] infoStrs = infoStr.Split(',');
                // A message with fewer than three fields reports a failure but keeps the
                // connection and reads again.
                if (infoStrs.Length < 3) {
                    ReceiveFileFail();
                    ThreadPool.QueueUserWorkItem(state => WaitForData((Socket)state), soc);
                    return;
                }
                if (infoStrs[0] == "C") {//Head文字
                    if (IsFileTransferMode) {//已是檔案傳輸模式，再收到此指令的話，就是錯的
                        IsFileTransferMode = false;
                        ReceiveFileFail();
                        ThreadPool.QueueUserWorkItem(state => WaitForData((Socket)state), soc);
                        return;
                    }
                    if (infoStrs[1] == "2") {//指令行為為連線測試
                        // The reply is "C,1," followed by NewVersion; a null NewVersion
                        // concatenates as an empty string.
                        string sendMsg = "C,1," + NewVersion;
                        byte[] sendMsgBytes = Encoding.UTF8.GetBytes(sendMsg);
                        soc.Send(sendMsgBytes);
                    }
                    if (infoStrs[1] == "4") {//指令行為為斷線
                        // The method returns without queuing another read, which ends this
                        // client's loop and frees its slot.
                        soc.Shutdown(SocketShutdown.Both);
                        soc.Disconnect(false);
                        soc.Close();
                        soc.Dispose();
                        soc = null;
                        return;
                    }
                    if (infoStrs[1] == "5") {//指令行為為檔案傳輸訊息
                        // For "C,5,x,N", N is the number of files expected. Transfer mode starts
                        // only when N parses as an int, and otherwise the message is ignored.
                        if (infoStrs.Length == 4) {
                            int fileTranferCount = 0;
                            if (int.TryParse(infoStrs[3], out fileTranferCount)) {
                                IsFileTransferMode = true;
                                FileTransferCount = fileTranferCount;
                            }
                        }
                    }
                    if (infoStrs[1] == "7" && infoStrs.Length == 4) {//指令行為為一般訊息通知
                        ReceiveClientNotify(infoStrs[2], infoStrs[3]);
                    }
                }

                #region 檔案傳送
                // "B" messages are acted on only in transfer mode; outside it they are dropped and
                // the loop continues.
                if (infoStrs[0] == "B") {//描述，檔案類型
                    if (IsFileTransferMode) {//檔案傳輸模式
                        int byteLength = 0;
                        if (!int.TryParse(infoStrs[1], out byteLength)) {
                            ReceiveFileFail();
                            ThreadPool.QueueUserWorkItem(state => WaitForData((Socket)state), soc);
                            return;
                        }
                        //Segment檔名稱過濾
                        CutFileNameFilter(ref infoStrs[2]);
                        //將收到的SegmentFile接收下來
                        FileStream fs = new FileStream(GetReceiveFilePath(infoStrs[2]), FileMode.Create, FileAccess.Write);
                        int iRecCount = 0;

                        // The buffer holds the full declared length, and each Receive asks for at
                        // most the bytes still missing. For example, a 1000-byte body arriving as
                        // 600 and then 400 bytes ends after two reads.
                        byte[] dataBytes = new byte[byteLength];
                        try {
                            while (byteLength > 0) {
                                iRecCount = soc.Receive(dataBytes, byteLength, SocketFlags.None);
                                // A zero-byte read here means the client disconnected partway
                                // through the body.
                                if (iRecCount == 0) {//Client在傳輸中斷線
                                    throw new IOException("Segment檔未收完，Client已斷線");
                                }
                                fs.Write(dataBytes, 0, iRecCount);
                                byteLength -= iRecCount;
                            }
                        } catch {//接收失敗時關閉檔案，並釋出channel
                            // The partial file is closed but stays on disk, and the socket is
                            // closed. The rethrow reaches the outer catch, which raises
                            // ReceiveFileFail and does not queue another read.
                            fs.Dispose();
                            soc.Close();
                            throw;
                        }
                        // An acknowledgement "C,6,<server ip>,<fourth field>" is sent only when a
                        // fourth field exists. Only acknowledged files count toward
                        // FileReceiveCount.
                        if (File.Exists(fs.Name)) {//檔案存在表示傳送成功
                            if (infoStrs.Length == 4) {
                                string sendMsg = "C,6," + serverIPAddress.ToString() + "," + infoStrs[3];
                                byte[] sendMsgBytes = Encoding.UTF8.GetBytes(sendMsg);
                                soc.Send(sendMsgBytes);
                                FileReceiveCount++;
                            }
                        }

                        fs.Dispose();
                        fs.Close();
                        // The event receives the trimmed file name, not the full path.
                        this.ReceiveSegmentFileFinish(infoStrs[2]);
                        fs = null;
                        dataBytes = null;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // If 3 files were announced, the third acknowledged "B" message ends
                        // transfer mode and resets the counter for the next batch.
                        if (FileReceiveCount == FileTransferCount) {//檔案接收完成
                            IsFileTransferMode = false;
                            FileReceiveCount = 0;
                        }
                    }
                }
                #endregion
                // Queuing the next read instead of recursing keeps the stack from growing with
                // each message.
                ThreadPool.QueueUserWorkItem(state => WaitForData((Socket)state), soc);//下一則訊息由執行緒集區接收，堆疊不會隨訊息數增長
            } catch {
                // Any other exception ends this client's loop, because no new read is queued and
                // the socket is not closed here.
                ReceiveFileFail();
            }
        }

        /// <summary>
        /// 去除.cut後面的字串
        /// </summary>
        /// <param name="cutFileName"></param>
        private void CutFileNameFilter(ref string cutFileName) {
            // The name is cut after the first ".cut", so "part01.cut.tmp" becomes "part01.cut".
            // Without ".cut", IndexOf returns -1 and Substring(0, 3) keeps three characters, so
            // "abcdef" becomes "abc". A name shorter than three characters throws.
            string filter = ".cut";
            int cutIdx = cutFileName.IndexOf(filter);
            cutFileName = cutFileName.Substring(0, cutIdx + filter.Length);
        }

        /// <summary>
        /// 取得Segment檔在暫存路徑下的完整路徑
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetReceiveFilePath(string fileName) {
            // Both paths go through GetFullPath so ".." segments are resolved before comparing.
            // The file must lie strictly inside the temp directory, compared case-insensitively. A
            // name like "..\x.cut" resolves outside it and throws, which ends the loop through the
            // outer catch.
            string basePath = Path.GetFullPath(ReceiveFileTempPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(ReceiveFileTempPath + fileName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullPath.Length == basePath.Length) {
                throw new IOException("Segment檔名稱不正確");
            }
            return fullPath;
        }

        /// <summary>
        /// 關閉
        /// </summary>
        public void Close() {
            try {
                // Close only sends "C,3,<server ip>" to the client in slot 0; it neither closes
                // sockets nor stops listening.
                if (workSockets[0] != null && workSockets[0].Connected) {
                    string sendMsg = "C,3," + serverIPAddress.ToString();
                    byte[] sendMsgBytes = Encoding.UTF8.GetBytes(sendMsg);
                    workSockets[0].Send(sendMsgBytes);
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 通知Client端訊息
        /// </summary>
        /// <param name="message"></param>
        public void NotifyMessage(string message) {
            try {
                // The message goes only to slot 0 as "C,7,<server ip>,<message>", and any commas
                // in the message become extra fields.
                if (workSockets[0] != null && workSockets[0].Connected) {
                    string sendMsg = "C,7," + serverIPAddress.ToString() + "," + message;
                    byte[] sendMsgBytes = Encoding.UTF8.GetBytes(sendMsg);
                    workSockets[0].Send(sendMsgBytes);
                }
            } catch (Exception ex) {
                throw new Exception(ex.Message, ex);
            }
        }
    }
    /// <summary>
    /// 檔案接收完成Handler
    /// </summary>
    /// <param name="file"></param>
    public delegate void ReceiveSegmentFileFinishHandler(string file);

    /// <summary>
    /// 檔案接收失敗Handler
    /// </summary>
    public delegate void ReceiveFileFailHandler();

    /// <summary>
    /// 接收到Client訊息Handler
    /// </summary>
    /// <param name="clientIP"></param>
    /// <param name="message"></param>
    public delegate void ReceiveClientNotifyHandler(string clientIP, string message);
}
