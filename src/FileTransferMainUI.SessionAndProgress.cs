/*
 * Keeps a file-transfer window's background network work and its progress display running. A
 * keep-alive loop sends a one-byte frame over websocket 0 every 20 seconds while the window is
 * open. Session start and end times are posted to a web API from worker threads: a named event
 * holds back the start post for websocket-style connections, and the settings INI file holds the
 * returned session id plus any end time that could not be sent. Per-transfer JSON log entries
 * collect in App.JsonArray, are flushed into a temporary file and are uploaded on a new thread.
 * Progress callbacks keyed by transfer index update per-index size dictionaries, then push row
 * text, bar values, the summary line and taskbar state onto the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using ObbeZa.Common;
using ObbeZa.Properties;
using System.Web;
using System.Management;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Forms;
using Spire.Pdf;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : System.Windows.Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        /// <summary>
        /// Meant to run on its own thread. It blocks 20 seconds before the first check and between
        /// checks. It leaves the loop when App.IsFTUIOpen turns false, when the socket is found
        /// disconnected, or on any exception from the check or send. The outer catch swallows
        /// everything, including an interrupt of the sleep.
        /// </summary>
        public void DummyThreadForWebsocket1()
        {
            try
            {
                System.Threading.Thread.Sleep(20000);
                while (App.IsFTUIOpen)
                {
                    try
                    {
                        // The frame is sent only when websocket 0 is reported free, so a busy
                        // socket skips this round without ending the loop.
                        if (App.GetIsWebSocketFree(0))
                        {
                            if(SocketCommunication.GetInstance.CheckIfWebSock1Connected())
                            {
                                // A single byte of fixed value goes out with length 1 on socket 0.
                                // The final false argument is passed to Send as given.
                                byte[] bsendData = new byte[1];
                                bsendData[0] = 171;
                                SocketCommunication.GetInstance.Send(bsendData, 1, 0, false);
                            }
                            else
                            {
                                // Once the socket is seen as disconnected the loop ends for good.
                                // Nothing in this method restarts it.
                                RPCFTLog.WriteLogFile("Main Websocket is disconnected so break");
                                break;
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        RPCFTLog.WriteLogFile("E @ DummyThreadForWebsocket1 : " + e1.ToString());
                        break;
                    }

                    // The free state is read again for the test log, so the logged value may
                    // differ from the one used for the send decision above.
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFileWSstring("IsWebSocket1Free : " + App.GetIsWebSocketFree(0).ToString());
                    }
                    System.Threading.Thread.Sleep(20000);
                }
            }
            catch (Exception)
            {
            }
        }

       
        #region UpdateSessionTimeToWeb
        /// <summary>
        /// Replaces any running session-time worker. A live previous thread is aborted before the
        /// new one starts, so only the thread most recently stored in this field is kept running.
        /// Failures to start it are only logged.
        /// </summary>
        private void CheckPreviousEndSessionAndCurrentStartTime()
        {
            try
            {
                if (UpdateSessionTimeToWebThread != null && UpdateSessionTimeToWebThread.IsAlive == true)
                {
                    UpdateSessionTimeToWebThread.Abort();
                }

                UpdateSessionTimeToWebThread = new Thread(UpdateSessionTimeToWeb);
                UpdateSessionTimeToWebThread.SetApartmentState(ApartmentState.STA);
                UpdateSessionTimeToWebThread.Start();
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ CheckPreviousEndSessionAndCurrentStartTime : " + e.ToString());
            }
        }

        private void UpdateSessionTimeToWeb()
        {
            try
            {
                RPCFTLog.WriteLogFile("Before UpdateSessionTimeToWeb");

                // C# binds && tighter than ||, so this reads (suite launch without suite reconnect
                // and the proxy tunnel type) or WebEnv. A WebEnv connection passes whatever the
                // suite flags are.
                if ((App.suiteLaunch && App.SuiteReconnect == false) && App.connType == (int)App.ConnectionType.PeerToProxyToTcpTun || App.connType == (int)App.ConnectionType.WebEnv)
                {
                    // A negative VersionCheckForSessionId result skips all session reporting.
                    if (VersionCheckForSessionId() >= 0)
                    {
                      
                        // Sessions under the excluded product name are not reported at all.
                        if (App.strProductname != "Helpdesk")
                        {
                            IniFile ini = new IniFile("JALVERASettings.ini");
                            string sPreviousEndTime = ini.Read("PreviousEndTime", "General Settings");
                            string sPreviousSessionId = ini.Read("PreviousSessionId", "General Settings");

                            // Both a saved end time and a saved session id must be non-empty.
                            // UpdateSessionEndTime leaves them behind when its post failed. They
                            // are resent synchronously here, so the old session's end is posted
                            // before the new start thread is created.
                            if (!string.IsNullOrEmpty(sPreviousEndTime) && !string.IsNullOrEmpty(sPreviousSessionId))
                            {
                                RPCFTLog.WriteLogFile("Previous End Session time update before start");
                                UpdateSessionEndTime(true);
                            }

                            // Same abort-then-start pattern as above, this time for the start-time
                            // worker.
                            if (UpdateSessionStartTimeThread != null && UpdateSessionStartTimeThread.IsAlive == true)
                            {
                                UpdateSessionStartTimeThread.Abort();
                            }

                            UpdateSessionStartTimeThread = new Thread(UpdateSessionStartTime);
                            UpdateSessionStartTimeThread.SetApartmentState(ApartmentState.STA);
                            UpdateSessionStartTimeThread.Start();
                        }
                    }
                }

                RPCFTLog.WriteLogFile("After UpdateSessionTimeToWeb");
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateSessionTimeToWeb : " + e.ToString());
            }
        }

        /// <summary>
        /// Posts the start of a transfer session. It stores the returned log session id in the INI
        /// file under the host machine id section; the end-time post and the log uploads later read
        /// that id. For PMP websocket and WebEnv connections it first waits on the start-time
        /// event.
        /// </summary>
        private void UpdateSessionStartTime()
        {
            try
            {
                RPCFTLog.WriteLogFile("Before UpdateSessionStartTime");

                if (App.connType == (int)App.ConnectionType.PMPWebSocket || App.connType == (int)App.ConnectionType.WebEnv)
                {
                    RPCFTLog.WriteLogFile("Wait UpdateSessionStartTime Start");
                    // The wait returns either on the signal or after 30 seconds, and the post goes
                    // ahead in both cases.
                    UpdateSessionStartTimeEvent();
                    RPCFTLog.WriteLogFile("Wait UpdateSessionStartTime End");
                }

                string sURL = "https://web1.vendor.example/service/api/v4/updateStartTime?";
                string sPostdata = GetSessionStartTimePostData();
                WEBAPICALL apiCall = new WEBAPICALL(30000);
                string sResult = string.Empty;
                string sContentHeader = "application/x-www-form-urlencoded";
                string sReturnErrorCode = string.Empty;
                string sReturnError = string.Empty;

                // A false return leaves the INI file and IsStartSession untouched; only the
                // closing log line is written.
                if (apiCall.ExecutePostURL(sURL, sPostdata, sContentHeader, ref sResult, ref sReturnErrorCode, ref sReturnError))
                {
                    string sFtSessionId = string.Empty;

                    StartTimeAPIV4 startTimeReply = new StartTimeAPIV4();
                    try
                    {
                        // A malformed reply is swallowed here; startTimeReply then holds either the
                        // empty default or null, and either way no session id is stored.
                        startTimeReply = JsonConvert.DeserializeObject<StartTimeAPIV4>(sResult);
                    }
                    catch(Exception)
                    {
                    }

                    // All four checks must pass. A reply with status OK but a code other than 200,
                    // or one with no message object, yields no session id.
                    if (startTimeReply != null && startTimeReply.status == "OK" && startTimeReply.code == 200 && startTimeReply.message != null)
                    {
                        sFtSessionId = startTimeReply.message.log_session_id;
                    }
                  
                    if (!string.IsNullOrEmpty(sFtSessionId))
                    {
                        IniFile ini = new IniFile("JALVERASettings.ini");
                        ini.Write("FTSessionID", sFtSessionId, App.hostMacID);
                        // IsStartSession is only ever set to true in this method, never cleared.
                        IsStartSession = true;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Start time api given wrong result");
                    }
                }

                RPCFTLog.WriteLogFile("After UpdateSessionStartTime");
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateSessionStartTime : " + e.ToString());
            }
        }

        /// <summary>
        /// Builds the form-urlencoded body for the start-time post from INI values and App state.
        /// The viewer token takes two lookups: the DesktopIconClick username is read first, then
        /// used as the key in the AT section. The fields start_time and latency are sent empty,
        /// viewer_type as 1, ft_log as yes and is_performance_session as 2.
        /// </summary>
        private string GetSessionStartTimePostData()
        {
            IniFile ini = new IniFile("JALVERASettings.ini");
            string sShorttoken = ini.Read("Username", "DesktopIconClick");
            string sViewerpt = ini.Read(sShorttoken, "AT");
            string sAuthtoken = ini.Read("ViewerAT", "AT");
            string sProxytopic = ini.Read("Connected Best Proxy", "General Settings");
            string sHostPublicIP = ini.Read("hostpublicIP", App.hostMacID);
            string sViewerIP = string.Empty;
            string sFtConnType = string.Empty;

            // Websocket and WebEnv sessions report UDP or TCP from bSessionSwitchedToUDP and take
            // the viewer IP from the INI file. Every other connection type reports LAN with
            // App.ViewerLocalIP.
            if (App.connType == (int)App.ConnectionType.PMPWebSocket || App.connType == (int)App.ConnectionType.WebEnv)
            {
                sViewerIP = ini.Read("IP", "General Settings");
                RPCFTLog.WriteLogFile("GetSessionStartTimePostData bSessionSwitchedToUDP : " + bSessionSwitchedToUDP.ToString());

                if (bSessionSwitchedToUDP == true)
                {
                    sFtConnType = "UDP";
                }
                else
                {
                    sFtConnType = "TCP";
                }
            }
            else
            {
                sViewerIP = App.ViewerLocalIP;
                sFtConnType = "LAN";
            }

            // Each name and each value is URL-encoded on its own, then joined with = and &. A
            // value that contains & or = therefore cannot split a field. HttpUtility.UrlEncode
            // returns null for null input, and a null concatenates as empty text.
            return HttpUtility.UrlEncode("username") + "=" + HttpUtility.UrlEncode(sViewerpt) + "&"
                 + HttpUtility.UrlEncode("start_time") + "=" + HttpUtility.UrlEncode("") + "&"
                 + HttpUtility.UrlEncode("host_name") + "=" + HttpUtility.UrlEncode(App.decodedhostdesc) + "&"
                 + HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(sAuthtoken) + "&"
                 + HttpUtility.UrlEncode("token_owner") + "=" + HttpUtility.UrlEncode(OwnerTopicID) + "&"
                 + HttpUtility.UrlEncode("host_machine_owner_pt") + "=" + HttpUtility.UrlEncode(App.proxyTopic) + "&"
                 + HttpUtility.UrlEncode("host_machine_id") + "=" + HttpUtility.UrlEncode(App.hostMacID) + "&"
                 + HttpUtility.UrlEncode("host_public_ip") + "=" + HttpUtility.UrlEncode(sHostPublicIP) + "&"
                 + HttpUtility.UrlEncode("viewer_ip") + "=" + HttpUtility.UrlEncode(sViewerIP) + "&"
                 + HttpUtility.UrlEncode("viewer_type") + "=" + HttpUtility.UrlEncode("1") + "&"
                 + HttpUtility.UrlEncode("proxy_server") + "=" + HttpUtility.UrlEncode(sProxytopic) + "&"
                 + HttpUtility.UrlEncode("latency") + "=" + HttpUtility.UrlEncode("") + "&"
                 + HttpUtility.UrlEncode("ft_log") + "=" + HttpUtility.UrlEncode("yes") + "&"
                 + HttpUtility.UrlEncode("connection_type") + "=" + HttpUtility.UrlEncode(sFtConnType) + "&"
                 + HttpUtility.UrlEncode("is_performance_session") + "=" + HttpUtility.UrlEncode("2");
        }

        /// <summary>
        /// Blocks the calling thread until the named manual-reset event is signalled or 30 seconds
        /// pass. The name carries the Global prefix and App.uniqueid, so a waiter and a trigger
        /// meet only when both use the same unique id.
        /// </summary>
        private void UpdateSessionStartTimeEvent()
        {
            try
            {
                // If the named event already exists, this constructor opens it and ignores the
                // initial state. A Set made earlier through another open handle is therefore still
                // seen.
                EventWaitHandle updateXferSessionStartTimeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\UpdateFileTransferSessionStartTime" + App.uniqueid);
                try
                {
                    // The WaitOne return value is ignored, so a timeout and a signal are treated
                    // alike.
                    updateXferSessionStartTimeEvent.WaitOne(30000);
                    updateXferSessionStartTimeEvent.Close();
                }
                catch (Exception e)
                {
                    // The handle is closed on the failure path too, so a failed wait does not keep
                    // the named event open.
                    updateXferSessionStartTimeEvent.Close();
                    RPCFTLog.WriteLogFile("Exception @ UpdateSessionStartTimeEvent : " + e.ToString());
                }
                // The wait is over, so the trigger's handle is no longer needed.
                Interlocked.Exchange(ref sessionStartTimeTriggerEvent, null)?.Close();
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("Exception @ UpdateSessionStartTimeEvent Outer : " + e.ToString());
            }
        }

        // The last trigger's handle, kept until UpdateSessionStartTimeEvent has waited.
        private EventWaitHandle sessionStartTimeTriggerEvent;

        /// <summary>
        /// Signals the waiting start-time post. It can run before or after
        /// UpdateSessionStartTimeEvent begins waiting; the retained handle covers the early case.
        /// </summary>
        public void TriggerUpdateSessionStartTimeEvent()
        {
            try
            {
                // Set on a manual-reset event stays signalled, so a signal given before the waiter
                // opens the event is not lost while the handle exists. The handle is held in
                // sessionStartTimeTriggerEvent, and the one it replaces is closed.
                EventWaitHandle updateXferSessionStartTimeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\UpdateFileTransferSessionStartTime" + App.uniqueid);
                // Set happens before the new handle is stored. The previous handle is therefore
                // closed only after the event is already signalled through the new one, so at
                // least one open handle keeps the event alive throughout.
                updateXferSessionStartTimeEvent.Set();
                Interlocked.Exchange(ref sessionStartTimeTriggerEvent, updateXferSessionStartTimeEvent)?.Close();
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("Exception @ TriggerUpdateSessionStartTimeEvent : " + e.ToString());
            }
        }
        
        /// <summary>
        /// Posts the end time of a session. UpdateSessionTimeToWeb calls it with PreviousUpdateTime
        /// true to resend an end saved earlier. Otherwise it reports the current session, and
        /// SessionEndUpdated limits that to one attempt per instance. The resend path does not set
        /// the flag, so the current session's end can still be posted after it.
        /// </summary>
        private void UpdateSessionEndTime(bool PreviousUpdateTime = false)
        {
            try
            {
                // Once SessionEndUpdated is true, both the current-end post and any resend are
                // skipped.
                if (!SessionEndUpdated)
                {
                    if (!PreviousUpdateTime)
                    {
                        // The flag is set before the post is attempted. A failed post is therefore
                        // not retried by a later call; its data goes to the INI file instead.
                        SessionEndUpdated = true;
                    }

                    // Precedence makes this (version, product and proxy tunnel checks) or WebEnv.
                    // A WebEnv connection posts without the version and product checks.
                    if (VersionCheckForSessionId() >= 0 && App.strProductname != "Helpdesk" && App.connType == (int)App.ConnectionType.PeerToProxyToTcpTun || App.connType == (int)App.ConnectionType.WebEnv)
                    {
                        RPCFTLog.WriteLogFile("Before UpdateSessionEndTime");

                        string sURL = "https://web1.vendor.example/service/api/v3/updateEndTime";
                        string sPostdata = GetSessionEndTimePostData(PreviousUpdateTime);

                        if (!string.IsNullOrEmpty(sPostdata))
                        {
                            IniFile ini = new IniFile("JALVERASettings.ini");
                            // This post gets 5000 in the WEBAPICALL constructor, where the
                            // start-time post gets 30000.
                            WEBAPICALL apiCall = new WEBAPICALL(5000);
                            string sResult = string.Empty;
                            string sContentHeader = "application/x-www-form-urlencoded";
                            string sReturnErrorCode = string.Empty;
                            string sReturnError = string.Empty;

                            // On success any pending end time and session id are cleared; on
                            // failure they are saved so the next launch can resend them first. A
                            // failed resend keeps the ones already saved.
                            if (apiCall.ExecutePostURL(sURL, sPostdata, sContentHeader, ref sResult, ref sReturnErrorCode, ref sReturnError))
                            {
                                RPCFTLog.WriteLogFile("Remove Session Id and End time from the ");

                                // Clearing both keys stops UpdateSessionTimeToWeb from resending
                                // on the next launch, because it needs both to be non-empty.
                                ini.Write("PreviousEndTime", "", "General Settings");
                                ini.Write("PreviousSessionId", "", "General Settings");
                            }
                            else if (!PreviousUpdateTime)
                            {
                                RPCFTLog.WriteLogFile("No Internet conntion. Save Session Id and End time in ini");

                                // The end time is the current UTC time in DateTime.ToString's
                                // default format, which follows the current culture. The resend
                                // later posts this string as end_time unchanged.
                                DateTime dt = DateTime.UtcNow;
                                string sEndTime = dt.ToString();
                                ini.Write("PreviousEndTime", sEndTime, "General Settings");

                                // The current session id is copied into General Settings. A new
                                // start post can then overwrite FTSessionID without losing the id
                                // of the unsent session.
                                string ftSessionId = ini.Read("FTSessionID", App.hostMacID);
                                ini.Write("PreviousSessionId", ftSessionId, "General Settings");
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("UpdateSessionEndTime Postdata is Empty");
                        }

                        RPCFTLog.WriteLogFile("After UpdateSessionEndTime");
                    }
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateSessionEndTime : " + e.ToString());
            }
        }

        /// <summary>
        /// Builds the end-time form body. For the current session, end_time is sent empty. For a
        /// resend, the saved id and saved end time are used. It returns an empty string when no
        /// session id is found, and UpdateSessionEndTime then skips the post.
        /// </summary>
        private string GetSessionEndTimePostData(bool PreviousUpdateTime)
        {
            IniFile ini = new IniFile("JALVERASettings.ini");
            string sAuthtoken = ini.Read("ViewerAT", "AT");
            string sSessioId = string.Empty;
            string sEndTime = string.Empty;
            if (PreviousUpdateTime == false)
            {
                sSessioId = ini.Read("FTSessionID", App.hostMacID);
            }
            else
            {
                sSessioId = ini.Read("PreviousSessionId", "General Settings");
                sEndTime = ini.Read("PreviousEndTime", "General Settings");
                RPCFTLog.WriteLogFile("Update the previous Ft Session log");
            }
            

            if (!string.IsNullOrEmpty(sSessioId))
            {
                string sPostData = HttpUtility.UrlEncode("log_session_id") + "=" + HttpUtility.UrlEncode(sSessioId) + "&"
                     + HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(sAuthtoken) + "&"
                     + HttpUtility.UrlEncode("token_owner") + "=" + HttpUtility.UrlEncode(OwnerTopicID) + "&"
                     + HttpUtility.UrlEncode("host_machine_id") + "=" + HttpUtility.UrlEncode(App.hostMacID) + "&"
                     + HttpUtility.UrlEncode("latency") + "=" + HttpUtility.UrlEncode("") + "&"
                     + HttpUtility.UrlEncode("end_time") + "=" + HttpUtility.UrlEncode(sEndTime);
                    
                return sPostData;
            }
            else
            {
                RPCFTLog.WriteLogFile("GetSessionEndTimePostData - SessionID is empty");
            }
            return string.Empty;
        }
        #endregion

        #region UploadTransferLogsToWeb
        /// <summary>
        /// Flushes the shared App.JsonArray log entries to a temporary JSON file and uploads it on
        /// a new thread. A flush happens when 2000 or more entries are queued, when the transfer at
        /// itansferindex is stopped, or when nfilescheck is true. If the list is empty, nothing is
        /// written.
        /// </summary>
        public void UploadTransferLogsToWeb(int itansferindex,bool nfilescheck,string sType)
        {
            string sFTJsonFullPath;
            try
            {
                // Any one of the three conditions triggers the flush. For example, 1500 queued
                // entries with no stop and nfilescheck false stay queued until the 2000th entry or
                // a stop arrives.
                if (((App.JsonArray.Count >= 2000) || App.GetstopFT(itansferindex)) | nfilescheck)
                {
                    if (App.JsonArray.Count > 0)
                    {
                        // The entries are copied and the shared list is cleared before the text is
                        // built. Entries added after this point go into the next batch.
                        List<string> resultsCopy = new List<string>(App.JsonArray);
                        App.JsonArray.Clear();

                        // Each entry is treated as an already serialised JSON value and joined
                        // with commas inside brackets, so {a} and {b} give [{a},{b}]. TrimEnd
                        // strips trailing commas, which removes the one added after the last
                        // entry.
                        string sFinalData = "[";
                        foreach (string str in resultsCopy)
                        {
                            sFinalData = sFinalData + str + ",";
                        }

                        sFinalData = sFinalData.TrimEnd(',') + "]";
                        IniFile ini = new IniFile("Path.INI");
                        // The full path is the INI path value plus a random 4-character prefix and
                        // _ft.json, joined with no separator. The stored path must therefore end
                        // with a directory separator.
                        string sFTLogPath = ini.Read("path", "Path");
                        string sFTLogFileName = JALVERAConstants.RandomString(4) + "_ft.json";
                        sFTJsonFullPath = sFTLogPath + sFTLogFileName;
                        File.WriteAllText(sFTJsonFullPath, sFinalData);

                        // The lambda captures this batch's path and sType, and each flush starts
                        // its own upload thread.
                        Thread logUploadThread = new Thread(() => { StartFTLogAPI(sFTJsonFullPath,sType); });
                        logUploadThread.SetApartmentState(ApartmentState.STA);
                        logUploadThread.Start();
                    }
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UploadLTransferLogsToweb : " + e.ToString());
            }
        }

        /// <summary>
        /// Reads the batch file into memory and deletes it before posting, so the file is gone
        /// whether or not the upload succeeds. A failed delete is logged and the upload still goes
        /// ahead. The post is skipped under the same version and product checks as the session
        /// posts, and also when no session id is stored.
        /// </summary>
        public void StartFTLogAPI(string JsonFilePath, string sType)
        {
            try
            {
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile("Json Filename - [" + JsonFilePath + "]");
                }

                string JsonText = File.ReadAllText(JsonFilePath);

                try
                {
                    File.Delete(JsonFilePath);
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile("Json File path [" + JsonFilePath + "]");
                    }
                }
                catch (Exception exe)
                {
                    RPCFTLog.WriteLogFile(sType + " : Exception while deleting json file [" + exe.ToString() + "]");
                }

                if (VersionCheckForSessionId() >= 0 && App.strProductname != "Helpdesk")
                {
                    string sPostData = GetLogUpdatePostData(sType);
                    if (!string.IsNullOrEmpty(sPostData))
                    {
                        // The session and token fields travel in the query string; the JSON batch
                        // is the request body.
                        string sURL = "https://web1.vendor.example/service/api/v2/filetransfer/logs?" + sPostData;
                        WEBAPICALL apiCall = new WEBAPICALL(30000);
                        string sResult = string.Empty;
                        string sContentHeader = "application/json";
                        string sReturnErrorCode = string.Empty;
                        string sReturnError = string.Empty;

                        // The shared lock serialises uploads, so concurrent flush threads post one
                        // after another. The post's result is not checked.
                        lock (FTLogAPICall_lockObject)
                        {
                            apiCall.ExecutePostURL(sURL, JsonText, sContentHeader, ref sResult, ref sReturnErrorCode, ref sReturnError);
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("StartFTLogAPI Postdata is Empty");
                    }
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ StartFTLogAPI : " + e.ToString());
            }
        }

        /// <summary>
        /// Builds the upload query string from the stored FTSessionID, the viewer token (looked up
        /// as in the start-time data), the auth token and sType. The status field is always
        /// SUCCESS. It returns an empty string when the session id is missing.
        /// </summary>
        private string GetLogUpdatePostData(string sType)
        {
            IniFile ini = new IniFile("JALVERASettings.ini");
            string sSessioId = ini.Read("FTSessionID", App.hostMacID);
            string sShorttoken = ini.Read("Username", "DesktopIconClick");
            string sViewerpt = ini.Read(sShorttoken, "AT");
            string sAuthtoken = ini.Read("ViewerAT", "AT");

            if (!string.IsNullOrEmpty(sSessioId))
            {
                string sPostData =
                  HttpUtility.UrlEncode("session_id") + "=" + HttpUtility.UrlEncode(sSessioId) + "&"
                + HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(sAuthtoken) + "&"
                + HttpUtility.UrlEncode("token_owner") + "=" + HttpUtility.UrlEncode(OwnerTopicID) + "&"
                + HttpUtility.UrlEncode("viewer_pt") + "=" + HttpUtility.UrlEncode(sViewerpt) + "&"
                + HttpUtility.UrlEncode("transfer_type") + "=" + HttpUtility.UrlEncode(sType) + "&"
                + HttpUtility.UrlEncode("Trasnfer_status") + "=" + HttpUtility.UrlEncode("SUCCESS");
                    
                return sPostData;
            }
            else
            {
                RPCFTLog.WriteLogFile("GetLogUpdatePostData - SessionID is empty");
            }
            return string.Empty;
        }

        #endregion

        #region MULTIPLE_TRANSFER_PROCESS
        /// <summary>
        /// Adds currentSize bytes, a delta and not a running total, to the transfer's accumulated
        /// size. From the elapsed time it then derives remaining time, whole-number percent done
        /// and status text. The UI work is handed to the per-index throttle dispatcher.
        /// </summary>
        public void UpdateMultipleTransferUI(int itransferindex, string filepath, long currentSize, TimeSpan time)
        {
            try
            {
                double progress = 0.0;
                long CurrentBackedupsize = 0;

                // The add and the read-back happen under _lockObject_size, so callers that take
                // the same lock cannot interleave between them.
                lock (_lockObject_size)
                {
                    CurrentBackedUpSizeDic[itransferindex] = GetCurrentBackedUpSize(itransferindex) + currentSize;
                    CurrentBackedupsize = GetCurrentBackedUpSize(itransferindex);
                }

                var t = time.TotalSeconds;
                var transferTotalSize = GetTotalBackupSetSize(itransferindex);

                var totalsizeleft = transferTotalSize - CurrentBackedupsize;
                string sDisplayString = string.Empty;

                // There are three cases. Partly done with elapsed time gives a rate-based
                // estimate. Zero elapsed time shows the generic transferring text with progress 0.
                // At or past the total, progress is 100 and the status stays empty, which leaves
                // the row's previous status shown.
                if (CurrentBackedupsize < transferTotalSize && t != 0.0)
                {
                    // The rate is average bytes per second over the whole elapsed time. Example:
                    // 50,000,000 of 200,000,000 bytes after 10 s gives 5,000,000 B/s, and
                    // 150,000,000 / 5,000,000 = 30 s left.
                    var bytessec = CurrentBackedupsize / t;

                    long timeLeft = 0;
                    try
                    {
                        // The cast to long truncates the rate. A rate under 1 byte per second
                        // becomes 0, the division throws, and timeLeft stays 0 after the catch.
                        timeLeft = (transferTotalSize - CurrentBackedupsize) / (long)bytessec;
                    }
                    catch (Exception e1)
                    {
                        RPCFTLog.WriteLogFile("Exception during calculating remainingTime: " + e1.Message);
                    }
                    RemainingTimeDic[itransferindex] = timeLeft;

                    if (transferTotalSize > 0)
                    {
                        // The multiply and divide run in long arithmetic before conversion to
                        // double, so fractions are dropped. For example, 50,000,000 * 100 /
                        // 200,000,000 gives exactly 25.
                        progress = (CurrentBackedupsize * 100 / transferTotalSize);
                    }

                    // Remaining file count and remaining bytes only feed the status text; they do
                    // not affect progress.
                    var filesremaining = GetTotalBackupFileCount(itransferindex) - GetCurrentBackupFileCount(itransferindex);
                    sDisplayString = "Items Remaining : " + filesremaining + " (" + ConvertSizeForMultiple(totalsizeleft) + ")";
                }
                else if (t == 0.0)
                {
                    sDisplayString = strings.Text_Transferringfile_s;
                }
                else
                {
                    progress = 100.0;
                }

                // The row update and the aggregate time-left update run together inside one
                // throttled action.
                GetThrottleDispatcher(itransferindex).Throttle(() =>
                {
                    UpdateMultipleTransferProgressSetUI(itransferindex, filepath, sDisplayString, (int)progress);
                    UpdateMultipleTransferTimeLeft();
                });
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferUI : " + e.ToString());
            }
        }

        /// <summary>
        /// Finds the row view model by transfer index and sets its file name, status and bar value
        /// on the UI thread. An empty path or status leaves the previous value shown; the bar value
        /// is always set.
        /// </summary>
        private void UpdateMultipleTransferProgressSetUI(int itransferindex, string filepath, string status, int progress)
        {
            try
            {
                ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();
                if (currentpgv != null)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                       (System.Windows.Forms.MethodInvoker)(() =>
                       {
                           if (!string.IsNullOrEmpty(filepath))
                           {
                               try
                               {
                                   // If GetFileName throws, the raw path is shown instead.
                                   currentpgv.ProgressBarDisplayFilePath = System.IO.Path.GetFileName(filepath);
                               }
                               catch (Exception)
                               {
                                   currentpgv.ProgressBarDisplayFilePath = filepath;
                               }
                           }
                           if (!string.IsNullOrEmpty(status))
                           {
                               currentpgv.ProgressBarDisplayStatus = status;
                           }
                           currentpgv.ProgressBarValue = progress;
                       })
                   );
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferProgressSetUI : " + e.ToString());
            }
        }

        /// <summary>
        /// Rewrites a row's title once the folder and file counts are known. For one selected
        /// folder, the title becomes its name plus the counts in parentheses. For one selected
        /// file, the title stays as it is. For several items, the counts alone replace the title.
        /// An empty count text leaves the title unchanged.
        /// </summary>
        public void UpdateMultipleTransferProgressSetDisplayNameAfterTransfer(int itransferindex, long nFolders, long nFiles)
        {
            try
            {
                ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();
                if (currentpgv != null)
                {
                    string displayName = string.Empty;

                    if (currentpgv.NumberOfSelectedItems == 1)
                    {
                        if (currentpgv.IsSingleSelectedItemFolder == true)
                        {
                            //Don't count the selected folder itself
                            string sFolderAndFileCount = GetTransferInfoNameWithFolderAndFileCount(nFolders-1, nFiles);
                            if (!string.IsNullOrEmpty(sFolderAndFileCount))
                            {
                                sFolderAndFileCount = " ("+ sFolderAndFileCount + ")";
                            }
                            displayName = currentpgv.DisplayName + sFolderAndFileCount;
                        }
                    }
                    else
                    {
                        displayName = GetTransferInfoNameWithFolderAndFileCount(nFolders, nFiles);
                    }

                    if (!string.IsNullOrEmpty(displayName))
                    {
                        currentpgv.DisplayName = displayName;
                    }
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferProgressSetDisplayNameAfterTransfer : " + e.ToString());
            }
        }

        /// <summary>
        /// Shows a comment as the row's status. When bError is true, the row is also marked failed:
        /// the error flag and text are set, the bar turns red and the progress text is hidden. A
        /// false bError does not clear an earlier error.
        /// </summary>
        public void UpdateMultipleTransferCommentsUI(int itransferindex, string sComment, bool bError)
        {
            try
            {
                ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();
                if (currentpgv != null)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                        (System.Windows.Forms.MethodInvoker)(() =>
                        {
                            currentpgv.ProgressBarDisplayStatus = sComment;

                            if (bError == true)
                            {
                                currentpgv.IsError = true;
                                currentpgv.DisplayError = sComment;
                                currentpgv.ProgressBarDisplayColor = "#ff0000";
                                currentpgv.ShowProgressText = Visibility.Collapsed;
                            }
                        })
                    );

                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferCommentsUI : " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the row title for the index, or an empty string when no row matches.
        /// </summary>
        public string GetMultipleTransferProgressItemDisplayName(int itransferindex)
        {
            string displayname = string.Empty;
            ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();
            if (currentpgv != null)
            {
                displayname = currentpgv.DisplayName;
            }
            return displayname;
        }

        /// <summary>
        /// Finishes a transfer row. It marks the row done and shows the completed text with a 30s
        /// countdown label. It then removes the row's size entries, refreshes the totals, clears
        /// its per-index values and releases the queue. Finally it hands the row to
        /// SettleCompletedItemInList on a new thread.
        /// </summary>
        public void UpdateMultipleTransferEnd(int itransferindex)
        {
            try
            {
                ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();
                if (currentpgv != null)
                {
                    // These three properties are set on the calling thread, before the dispatcher
                    // block below runs.
                    currentpgv.IsTransferGoingOn = false;
                    currentpgv.IsTransferCompleted = true;
                    currentpgv.ProgressBarCancelToolTip = "Close";

                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                    (System.Windows.Forms.MethodInvoker)(() =>
                    {
                        currentpgv.ProgressBarDisplayStatus = strings.Text_Completed;
                        currentpgv.ShowProgressBarCanceBorder = Visibility.Collapsed;
                        currentpgv.ClosingAt30SecText = (30).ToString() + "s";
                        // A failed row keeps its bar where it stopped. Its DisplayError takes the
                        // status as it stands at that moment, which the statement above has just
                        // set to the completed text.
                        if (!currentpgv.IsError)
                        {
                            currentpgv.ProgressBarValue = 100;
                        }
                        else
                        {
                            currentpgv.DisplayError = currentpgv.ProgressBarDisplayStatus;
                            currentpgv.ProgressBarDisplayColor = "#ff0000";
                            currentpgv.ShowProgressText = Visibility.Collapsed;
                        }
                    })
                   );

                    // The two refreshes run after this removal, so they read the dictionaries as
                    // it leaves them.
                    RemoveSizeFilesValuesFromDic(itransferindex);
                    UpdateMultipleTransferJobs(); 
                    UpdateMultipleTransferTimeLeft();
                    // The stop flags are cleared next, so the settle step gets them as they are now.
                    bool bStopped = App.GetstopFT(itransferindex) || App.GetH2VStop(itransferindex);
                    ClearAllValuesFromDicAfterTransfer(itransferindex);
                    // The queue is released only after this index's values have been cleared.
                    MultipleTransferQue.GetInstance.ReleaseMessage();

                    // The settle step runs on its own thread, so this method returns without
                    // waiting for it.
                    Thread settleThread = new Thread(() => SettleCompletedItemInList(itransferindex, bStopped));
                    settleThread.SetApartmentState(ApartmentState.STA);
                    settleThread.Start();

                    RPCFTLog.WriteLogFile("UpdateMultipleTransferEnd itransferindex : " + itransferindex.ToString());
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferEnd : " + e.ToString());
            }
        }

        /// <summary>
        /// Waits 30 seconds on the calling thread. If the row still exists, it logs a closed line
        /// by transfer direction, removes the row on the application dispatcher, and updates the
        /// job count and totals. A row removed in the meantime makes it do nothing. Types other
        /// than v2h and h2v get no log line but are still removed.
        /// </summary>
        private void RemoveCompletedItemFromListAfter30Secs(int itransferindex)
        {
            try
            {
                System.Threading.Thread.Sleep(30000); // Remove the item 30 seconds after completion

                RPCFTLog.WriteLogFile("Completed item after 30 secs : " + itransferindex.ToString());
                ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();

                if (currentpgv != null)
                {
                    RPCFTLog.WriteLogFile("Completed item after 30 secs exists so remove: " + itransferindex.ToString());
                    if (currentpgv.TransferType == "v2h")
                    {
                        UpdateMultipleTransferLogsUI(GetMultipleTransferProgressItemDisplayName(itransferindex) + " set local to remote transfer closed");
                    }
                    else if (currentpgv.TransferType == "h2v")
                    {
                        UpdateMultipleTransferLogsUI(GetMultipleTransferProgressItemDisplayName(itransferindex) + " set remote to local transfer closed");
                    }

                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => MultipleFTList.Remove(currentpgv)));
                    RemovefromTotalNumberOfJobs(itransferindex);
                    UpdateMultipleTransferJobs();
                    UpdateMultipleTransferTimeLeft();
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ RemoveCompletedItemFromListAfter30Secs : " + e.ToString());
            }
        }

        /// <summary>
        /// Sums current size, total size and remaining seconds over every key in the matching
        /// dictionary, then writes one summary line and the taskbar state. Each sum walks a
        /// snapshot of its own dictionary's keys. Example: 30 of 100 MB and 50 of 200 MB give 80 of
        /// 300 MB, and the two remaining times are added together.
        /// </summary>
        private void UpdateMultipleTransferTimeLeft()
        {
            try
            {
                long CurrentBackedUpSize = 0;
                long TotalBackupSetSize = 0;
                long remainingTime = 0;

                var currentBackUpKeysList = CurrentBackedUpSizeDic.Keys.ToList();
                var totalBackupKeysList = TotalBackupSetSizeDic.Keys.ToList();
                var remainingTimeList = RemainingTimeDic.Keys.ToList();

                currentBackUpKeysList.ForEach(x => { CurrentBackedUpSize += GetCurrentBackedUpSize(x); });
                totalBackupKeysList.ForEach(x => { TotalBackupSetSize += GetTotalBackupSetSize(x); });
                remainingTimeList.ForEach(x => { remainingTime += GetRemainingTime(x); });

                var CurrentBackedUpSizeString = ConvertSizeForMultiple(CurrentBackedUpSize, TotalBackupSetSize);
                var remainingTimeString = ConvertTimeForMultiple(remainingTime);

                string sDisplayString = string.Empty;

                // When current is no longer below total, the text stays empty, which clears the
                // summary line.
                if (CurrentBackedUpSize < TotalBackupSetSize)
                {
                    sDisplayString = CurrentBackedUpSizeString + " - Time left : " + remainingTimeString;
                }

                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (System.Windows.Forms.MethodInvoker)(() =>
                {
                    MultipleFTSizeAndTimeLeft.Text = sDisplayString;
                })
                );

                UpdateTaskBarProgressState(CurrentBackedUpSize, TotalBackupSetSize);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferTimeLeftGrid : " + e.ToString());
            }
        }

        /// <summary>
        /// Maps the byte totals to the window's taskbar item. Equal totals, including both zero,
        /// clear the indicator and set the value to 1.0. Otherwise the bar is Normal at
        /// current/total; for example, 80 of 300 gives about 0.267. Any entry in
        /// TotalNumberOfJobsFailedDic switches the state to Error but keeps the computed value.
        /// </summary>
        private void UpdateTaskBarProgressState(long CurrentBackedUpSize, long TotalBackupSetSize)
        {
            try
            {
                TaskbarItemProgressState progressState = TaskbarItemProgressState.None;
                double progressPercentage = 0.0;

                if (CurrentBackedUpSize == TotalBackupSetSize)
                {
                    progressState = TaskbarItemProgressState.None;
                    progressPercentage = 1.0;
                }
                else
                {
                    progressState = TaskbarItemProgressState.Normal;

                    if (TotalBackupSetSize > 0)
                    {
                        // The cast to double keeps the fraction; long division would give 0 until
                        // the transfer completes.
                        progressPercentage = (double)CurrentBackedUpSize / TotalBackupSetSize;
                    }
                    else
                    {
                        progressPercentage = 0.0;
                    }
                }

                if (TotalNumberOfJobsFailedDic.Count > 0)
                {
                    progressState = TaskbarItemProgressState.Error;
                }

                this.Dispatcher.Invoke(DispatcherPriority.Normal,
                (System.Windows.Forms.MethodInvoker)(() =>
                {
                    FileTransferViewerTaskBarItemInfo.ProgressState = progressState;
                    FileTransferViewerTaskBarItemInfo.ProgressValue = progressPercentage;
                })
                );
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateTaskBarProgressState : " + e.ToString());
            }
        }

        #endregion

    }
}
