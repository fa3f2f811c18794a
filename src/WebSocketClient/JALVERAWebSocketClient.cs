/*
 * Wraps a websocket-sharp connection and turns its callbacks into two polling queues, one for
 * binary messages and one for text messages. The constructor connects at once; ws_OnMessage fills
 * the queues and also reads server status texts, which set isConnected or raise onDisconnected.
 * The Recieve methods wait on the queues in 50 ms steps with fixed timeouts, and SendData tries
 * twice before throwing SocketException. ws_OnClose, ws_OnError and CloseConnection all clear
 * isConnected.
 */
using ObbeZa;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WebSocketSharp;

namespace WebSocketClient
{
    public class JALVERAWebSocketClient
    {
        #region PRIVATE MEMBERS

        private WebSocket ws;
        private object _handle;
        private ConcurrentQueue<byte[]> _binaryMessageQueue;
        private ConcurrentQueue<string> _textMessageQueue;
        public bool isConnected;
        private int index = 0;

        public event EventHandler onDisconnected;
        #endregion
        #region PUBLIC METHODS
        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None; any policy error, or an
        /// exception while logging, rejects it.
        /// </summary>
        public static bool ValidateServerCertificate(object sender,System.Security.Cryptography.X509Certificates.X509Certificate certificate,X509Chain chain,SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    RPCFTLog.WriteLogFile("Certificate validation success");
                    return true;
                }
                else
                {
                    RPCFTLog.WriteLogFile("Certificate validation error");
                    return false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ ValidateServerCertificate [" + ex.ToString() + "]");
            }
            return false;
        }

        /// <summary>
        /// Connects before returning. Connection exceptions are logged and not rethrown, so the
        /// caller always gets an object. isConnected stays false until the server sends its 202
        /// text. index is only a tag for log lines.
        /// </summary>
        public JALVERAWebSocketClient(string url, string urlProxy, string usernameProxy, string passwordProxy, bool broker = false, int con = 0)
        {
            SslProtocols enabledProtocols = SslProtocols.Tls |
                                   SslProtocols.Tls11 |
                                   SslProtocols.Tls12;
            // ServicePointManager's callback is process-wide, so this also applies to other .NET
            // HTTP connections in the process, not only this socket.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

            index = con;
            try
            {
                // If this constructor call throws, for example on a malformed URL, ws and both
                // queues stay null.
                ws = new WebSocket(url);
                if (ws != null)
                {
                    _handle = new object();
                    this.ws.OnOpen += new EventHandler(ws_OnOpen);
                    this.ws.OnMessage += new EventHandler<WebSocketSharp.MessageEventArgs>(ws_OnMessage);
                    this.ws.OnError += new EventHandler<WebSocketSharp.ErrorEventArgs>(ws_OnError);
                    this.ws.OnClose += new EventHandler<CloseEventArgs>(ws_OnClose);

                    _binaryMessageQueue = new ConcurrentQueue<byte[]>();
                    _textMessageQueue = new ConcurrentQueue<string>();
                    this.ws.SslConfiguration.EnabledSslProtocols = enabledProtocols;
                    this.ws.SslConfiguration.ServerCertificateValidationCallback = ValidateServerCertificate;

                    if (urlProxy != null)
                    {
                        // The proxy is used only when a proxy URL is given.
                        ws.SetProxy(urlProxy, usernameProxy, passwordProxy);
                    }

                    this.ws.Connect();

                    RPCFTLog.WriteLogFile(index.ToString() + " -> JALVERAWebSocketClient() is connected true");
                }
                else
                {
                    isConnected = false;
                    RPCFTLog.WriteLogFile(index.ToString() + " -> JALVERAWebSocketClient() is connected false");
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile(index.ToString() + " -> JALVERAWebSocketClient() ex : " + e.Message);
            }
        }

        private void ws_OnClose(object sender, CloseEventArgs e)
        {
            try
            {
                isConnected = false;
                string responseMsg = string.Empty;

                if (e.Reason != null)
                {
                    responseMsg = e.Reason;
                }

                RPCFTLog.WriteLogFile(index.ToString() + " -> ws_OnClose code : " + e.Code + ", Reason : " + responseMsg);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(index.ToString() + " -> E @ ws_OnClose : " + ex.ToString());
            }
        }

        private void ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            try
            {
                isConnected = false;
                string responseMsg = string.Empty;

                if (e.Exception != null)
                {
                    responseMsg = e.Exception.ToString();
                }

                RPCFTLog.WriteLogFile(index.ToString() + " -> on error msg : " + e.Message + ", error : " + responseMsg);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(index.ToString() + " -> E @ ws_OnError : " + ex.ToString());
            }
        }

        /// <summary>
        /// Binary messages are queued under _handle. Text messages carrying success_code 202 or
        /// error_code 404 are status messages: they change isConnected and are not queued. All
        /// other text is queued for the readers.
        /// </summary>
        private void ws_OnMessage(object sender, WebSocketSharp.MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                lock (_handle)
                {
                    try
                    {
                        if (e.RawData != null)
                            _binaryMessageQueue.Enqueue(e.RawData);
                        else
                        {
                            // Binary messages with null data are logged and dropped.
                            RPCFTLog.WriteLogFile(index.ToString() + " -> e.Rawdata is null");
                        }
                        return;
                    }
                    catch (ArgumentException ae)
                    {
                        RPCFTLog.WriteLogFile(index.ToString() + " -> Raw data len " + e.RawData.Length +
                            "_binaryMessageQueue len " + _binaryMessageQueue.Count +
                            " exception: " + ae.ToString());
                        throw new ArgumentException();
                    }
                    catch (Exception exc)
                    {
                        RPCFTLog.WriteLogFile(index.ToString() + " -> Raw data len " + e.RawData.Length + " exception: " + exc.ToString());
                    }
                }
            }
            else if (e.IsText)
            {
                RPCFTLog.WriteLogFileWSstring(index.ToString() + " -> websock 1 str : " + e.Data);

                if (e.Data.Contains("\"success_code\":\"202\""))
                {
                    isConnected = true;
                    RPCFTLog.WriteLogFile(index.ToString() + " -> websock 1 : " + e.Data);
                }
                else if (e.Data.Contains("\"error_code\":\"404\""))
                {
                    isConnected = false;
                    RPCFTLog.WriteLogFile(index.ToString() + " -> websock 1 : " + e.Data);
                    RPCFTLog.WriteLogFile(index.ToString() + " -> Inside on msg error 404");
                    try
                    {
                        // Raised with null sender and null args. With no subscriber this throws
                        // NullReferenceException, which the catch below logs.
                        onDisconnected(null, null);
                    }
                    catch (Exception exp)
                    {
                        RPCFTLog.WriteLogFile(index.ToString() + " -> Exception in ws_OnMessage.... " + exp.ToString());
                    }
                }
                else
                {
                    _textMessageQueue.Enqueue(e.Data);
                }
            }
        }

        private void ws_OnOpen(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The wait is nTimeout/50 polls of 50 ms when nTimeout is above 2000, and 400 polls
        /// otherwise. So 0 waits about 20 s, 5000 waits about 5 s, and a negative value waits with
        /// no limit.
        /// </summary>
        public byte[] RecieveDataAsBinary(int nTimeout = 0)
        {
            if (nTimeout > -1)
            {
                int nTimeoutCount = 0;

                nTimeout = nTimeout > 20 * 100 ? nTimeout / 50 : 20 * 20;
                while (_binaryMessageQueue.Count <= 0)
                {
                    nTimeoutCount++;
                    Thread.Sleep(50);

                    if (nTimeoutCount > nTimeout)
                    {
                        RPCFTLog.WriteLogFile(index.ToString() + " -> timeout exception in RDAB " + nTimeoutCount + " > " + nTimeout);
                        // Timing out is reported as SocketException, not as an empty result.
                        throw new SocketException();
                    }
                }
            }
            else
                while (_binaryMessageQueue.Count <= 0)
                    Thread.Sleep(50);

            byte[] byteData = null;
            _binaryMessageQueue.TryDequeue(out byteData);
            return byteData;
        }

        /// <summary>
        /// Checks isConnected on every poll, so it returns null at once if the 202 text has not
        /// arrived or the socket has closed. Otherwise it gives up with SocketException after 400
        /// polls, about 20 s.
        /// </summary>
        public string ReceiveDataForBroker()
        {
            var strResult = string.Empty;

            int cnt = 0;

            while (_textMessageQueue.Count <= 0)
            {
                cnt++;
                if (!isConnected)
                    return null;

                if (cnt > 20 * 20)
                    throw new SocketException();

                Thread.Sleep(50);
            }

            _textMessageQueue.TryDequeue(out strResult);
            return strResult;
        }

        public string RecieveDataAsString(int nTimeout = 0)
        {
            var strResult = string.Empty;
            int nTimeoutCount = 0;

            // Uses the same limits as RecieveDataAsBinary, with -1 standing for no limit. The
            // counter is only incremented when a limit applies, because && stops at the first
            // false test.
            nTimeout = nTimeout > -1 ? (nTimeout > 20 * 100 ? nTimeout / 50 : 20 * 20) : -1;
            while (_textMessageQueue.Count <= 0)
            {
                Thread.Sleep(50);

                if (nTimeout > -1 && ++nTimeoutCount > nTimeout)
                {
                    RPCFTLog.WriteLogFile(index.ToString() + " -> timeout exception in RDAS " + nTimeoutCount + " > " + nTimeout);
                    throw new SocketException();
                }
            }

            _textMessageQueue.TryDequeue(out strResult);
            return strResult;
        }

        /// <summary>
        /// A null string returns false without sending. If the first send fails, it waits 10 ms and
        /// tries once more; a second failure throws SocketException.
        /// </summary>
        public bool SendData(string strData)
        {
            if (strData == null)
            {
                RPCFTLog.WriteLogFile(index.ToString() + " -> Send: strData is null");
                return false;
            }

            if (Sent(() => ws.Send(strData)) == false)
            {
                System.Threading.Thread.Sleep(10);

                if (Sent(() => ws.Send(strData)) == false)
                {
                    RPCFTLog.WriteLogFile(index.ToString() + " -> Send Failed... readyState of socket is " + ws.ReadyState.ToString());
                    throw new SocketException();
                }
            }

            return true;
        }

        /// <summary>
        /// The byte-array form of SendData, with the same null check, single retry and
        /// SocketException.
        /// </summary>
        public bool SendData(byte[] byteData)
        {
            if (byteData == null)
            {
                RPCFTLog.WriteLogFile(index.ToString() + " -> Send: byteData is null");
                return false;
            }

            if (Sent(() => ws.Send(byteData)) == false)
            {
                System.Threading.Thread.Sleep(10);

                if (Sent(() => ws.Send(byteData)) == false)
                {
                    RPCFTLog.WriteLogFile(index.ToString() + " -> Send Failed... readyState of socket is " + ws.ReadyState.ToString());
                    throw new SocketException();
                }
            }

            return true;
        }

        // websocket-sharp's Send returns nothing and throws when the socket is not open: a send
        // went out when it did not throw and the socket is still open after it.
        private bool Sent(Action send)
        {
            try
            {
                send();
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            return ws.ReadyState == WebSocketState.Open;
        }

        /// <summary>
        /// Clears isConnected right away, so ReceiveDataForBroker returns null on its next poll.
        /// </summary>
        public void CloseConnection()
        {
            ws.Close();
            this.isConnected = false;
            RPCFTLog.WriteLogFile(index.ToString() + " -> CloseConnection");
        }

        #endregion

    }
}
