/*
 * Keeps per-user host keys and remember-key flags in two XML files under App.dataPath, and also
 * holds several smaller helpers of the file-transfer window: a modal host-key prompt, the
 * allow/deny reply read from the socket, the command-line viewer's receive loop, old log cleanup,
 * byte swapping and remote path conversion. The XML methods all key their data by an element named
 * after the Base64 of the ini-file user name, passed through XmlConvert.EncodeName.
 * AddToHostDescriptionXML and AddToHostDescriptionRMXML take _lockXMLObject, read the current file
 * into a list of '|'-joined strings and hand that list to their matching writer. ReadHostDescRMXML
 * reads under the same lock. Failures are logged through RPCFTLog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using GongSolutions.Wpf.DragDrop;
using System.Drawing.Printing;
using Microsoft.Win32;
using System.Printing;
using System.Management;
using System.Xml.XPath;
using System.Timers;
using System.Windows.Shapes;
using System.Windows.Forms;
namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        public string EnterHostKey(string HostDesc, string error, ref bool exit)
        {
            // The out flag starts false and is set to true only when the dialog is dismissed
            // without success, so callers can tell a cancel apart from an accepted empty key.
            exit = false;
            string ret = System.String.Empty;
            // The prompt gets the host description and an error text to show, plus this window as
            // its parent reference.
            PromptForHostKey WinHostKey = new PromptForHostKey(HostDesc, error, this);
            if (this == null)
            {
                WinHostKey.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else if (this.WindowState == WindowState.Minimized)
            {
                WinHostKey.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                WinHostKey.Owner = this;
                // The owner is dimmed and made hit-test invisible while the modal prompt is up;
                // the block after ShowDialog restores both.
                this.Opacity = 0.7;
                this.IsHitTestVisible = false;
            }
            else
            {
                WinHostKey.Owner = this;
                // A normal or maximized owner centres the prompt over itself; a minimized owner
                // has no useful area to centre on, so that branch centres the prompt on screen
                // instead.
                WinHostKey.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                this.Opacity = 0.7;
                this.IsHitTestVisible = false;
            }
            WinHostKey.ShowInTaskbar = false;
            // ShowDialog blocks until the prompt closes; only a true result takes the entered key,
            // and any other result leaves the return value empty and sets exit.
            if (WinHostKey.ShowDialog().Value)
            {
                ret = WinHostKey.NewHostKey;
            }
            else
                exit = true;

            if (this != null)
            {
                this.Opacity = 1;
                this.IsHitTestVisible = true;
            }
            return ret;
        }

        public void commandforallowdeny()
        {
            // The peer answers with a 4-byte integer decoded by BitConverter in this machine's
            // byte order; 0 means the user is allowed and any other value is treated as a deny.
            byte[] buffer = new byte[4];
            SocketCommunication.GetInstance.Receive(ref buffer, 4, 0, 0);
            int Result = BitConverter.ToInt32(buffer, 0);
            if (Result == 0)
            {
                // The reply is read on a non-UI thread, so the grid changes are marshalled through
                // the Dispatcher; IsAllowedUser is set inside the same delegate so it changes
                // together with the visible state.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate
                {
                    this.ConnectingGrid.Visibility = System.Windows.Visibility.Hidden;
                    this.NormalFT.Opacity = 1;
                    this.FTGrid.Opacity = 1;
                    IsAllowedUser = true;

                });
            }
            else
            {
                RPCFTLog.WriteLogFile("Deny");
                // On deny the UI is left as it is and only the flag and a log line record the
                // refusal.
                IsAllowedUser = false;
            }
        }

        /// <summary>
        /// Rebuilds the current user's host list with the new key for HostDes and passes it to
        /// WriteHostDescriptionsXML in "modifyUser" mode. Each list entry is "host|key",
        /// "host|winuser|winpass" or "host|key|winuser|winpass", and the writer chooses the
        /// attributes from the field count. A non-empty Password is first Base64-encoded if it
        /// holds special characters, then AES-encrypted; an empty one is stored as an empty key.
        /// </summary>
        public void AddToHostDescriptionXML(string HostDes, string Password)
        {
            string strHostDes = HostDes;
            // The lock covers both the read and the write, so two saves cannot interleave and lose
            // each other's host entry.
            lock (_lockXMLObject)
            {
                IniFile MyIniFile = new IniFile("JALVERASettings.ini");
                List<string> HDList = new List<string>();
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    if (System.IO.File.Exists(App.dataPath + "HostDescriptions.xml"))
                    {
                        xmlDoc.Load(App.dataPath + "HostDescriptions.xml");
                        XmlNodeList RemotePCNodeList = xmlDoc.SelectNodes("/RemotePC");
                        XmlNode RemotePCNode = RemotePCNodeList[0];
                        string userName = MyIniFile.Read("Username", "DesktopIconClick");
                        // Base64 output may contain '+', '/', '=' or start with a digit, none of
                        // which are legal in an XML element name; EncodeName escapes them so the
                        // result can be used as the user's element name.
                        string encUsername1 = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName));
                        encUsername1 = XmlConvert.EncodeName(encUsername1);

                        XmlNode xm2 = RemotePCNode.SelectSingleNode(encUsername1);
                        bool IsHostFound = false;
                        if (xm2 != null)
                        {
                            if (xm2.HasChildNodes)
                            {
                                foreach (XmlNode z in xm2.ChildNodes)
                                {
                                    // Elements with fewer than two attributes are skipped.
                                    if (z.Attributes.Count >= 2)
                                    {
                                        string HDValue = string.Empty;
                                        // HostDes is compared as given against the trimmed
                                        // Hostname attribute, so surrounding spaces in HostDes
                                        // prevent a match here and lead to a new entry being added
                                        // below.
                                        if (HostDes == z.Attributes.GetNamedItem("Hostname").Value.Trim())
                                        {
                                            if (!string.IsNullOrEmpty(Password))
                                            {
                                                string EncryptedPK = JALVERARegitryAPIs.AesHostKeyEncrypt(ConvertToBase64ForPK(Password));
                                                HDValue = HostDes.Trim() + "|" + EncryptedPK;
                                            }
                                            else
                                            {
                                                string xmlDecPassword = string.Empty;
                                                // An empty key still leaves the separator, so
                                                // "host|" splits into two fields and is written as a
                                                // Hostkey attribute with no value.
                                                HDValue = HostDes.Trim() + "|" + xmlDecPassword;
                                            }
                                            // Windows credentials saved for the host are kept beside the new key.
                                            if (z.Attributes.GetNamedItem("Hostwinuser") != null && z.Attributes.GetNamedItem("Hostwinpass") != null)
                                                HDValue += "|" + z.Attributes.GetNamedItem("Hostwinuser").Value.Trim() + "|" + z.Attributes.GetNamedItem("Hostwinpass").Value.Trim();
                                            // Marks the host as present so the fallback add after
                                            // the loop is skipped.
                                            IsHostFound = true;
                                        }
                                        else if (z.Attributes.Count == 3 && !string.IsNullOrEmpty(z.Attributes.GetNamedItem("Hostkey").Value.Trim()))
                                        {
                                            HDValue = z.Attributes.GetNamedItem("Hostname").Value.Trim() + "|" + z.Attributes.GetNamedItem("Hostkey").Value.Trim();
                                        }
                                        else if (z.Attributes.Count > 3)
                                        {
                                            if (!string.IsNullOrEmpty(z.Attributes.GetNamedItem("Hostwinuser").Value.Trim()) || !string.IsNullOrEmpty(z.Attributes.GetNamedItem("Hostwinpass").Value.Trim()))
                                            {
                                                HDValue = z.Attributes.GetNamedItem("Hostname").Value.Trim() + "|" + z.Attributes.GetNamedItem("Hostwinuser").Value.Trim() + "|" + z.Attributes.GetNamedItem("Hostwinpass").Value.Trim();
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(HDValue))
                                            HDList.Add(HDValue);

                                    }
                                }
                            }
                        }
                        // Host not yet stored for this user: it is appended as a two-field entry,
                        // with an empty key when no Password was given.
                        if (!IsHostFound)
                        {
                            if (!string.IsNullOrEmpty(Password))
                            {
                                string EncryptedPK = JALVERARegitryAPIs.AesHostKeyEncrypt(ConvertToBase64ForPK(Password));
                                HDList.Add(HostDes.Trim() + "|" + EncryptedPK);
                            }
                            else
                            {
                                string xmlDecPassword = string.Empty;
                                HDList.Add(HostDes.Trim() + "|" + xmlDecPassword);
                            }
                        }
                    }
                    else
                    {
                        // Without an existing file the list holds only the new host; the writer
                        // then creates the file with a RemotePC root and the user's element.
                        if (!string.IsNullOrEmpty(Password))
                        {
                            string EncryptedPK = JALVERARegitryAPIs.AesHostKeyEncrypt(ConvertToBase64ForPK(Password));
                            HDList.Add(HostDes.Trim() + "|" + EncryptedPK);
                        }
                        else
                        {
                            string xmlDecPassword = string.Empty;
                            HDList.Add(HostDes.Trim() + "|" + xmlDecPassword);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at AddToHostDescriptionXML 1:  " + ex.Message.ToString() + " ]");
                }
                // The write runs even if the read above failed, using whatever entries were
                // collected before the exception.
                try
                {
                    WriteHostDescriptionsXML(HDList, "modifyUser", strHostDes);
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at AddToHostDescriptionXML 2:  " + ex.Message.ToString() + " ]");
                }
            }
        }

        /// <summary>
        /// Fills HostDic with Hostname to RememberKey for the current user from HostDescRM.xml. The
        /// dictionary is created before anything is read, so a missing file or a missing user
        /// element yields an empty, non-null result.
        /// </summary>
        public void ReadHostDescRMXML(out Dictionary<string, string> HostDic)
        {
            lock (_lockXMLObject)
            {
                HostDic = new Dictionary<string, string>();
                IniFile MyIniFile = new IniFile("JALVERASettings.ini");
                string userName = MyIniFile.Read("Username", "DesktopIconClick");
                string encUsername1 = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName));
                encUsername1 = XmlConvert.EncodeName(encUsername1);
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    if (System.IO.File.Exists(App.dataPath + "HostDescRM.xml"))
                    {
                        xmlDoc.Load(App.dataPath + "HostDescRM.xml");
                        XmlNodeList RemotePCNodeList = xmlDoc.SelectNodes("/RemotePC");
                        string HostDescription = string.Empty, RememberPK = string.Empty;
                        XmlNode RemotePCNode = RemotePCNodeList[0];

                        XmlNode xm2 = RemotePCNode.SelectSingleNode(encUsername1);
                        if (xm2 != null)
                        {
                            if (xm2.HasChildNodes)
                            {
                                foreach (XmlNode z in xm2.ChildNodes)
                                {
                                    // Placeholder elements such as NoHosts carry no attributes and
                                    // are skipped by this check.
                                    if (z.Attributes.Count >= 2)
                                    {
                                        HostDescription = z.Attributes.GetNamedItem("Hostname").Value.Trim();
                                        RememberPK = z.Attributes.GetNamedItem("RememberKey").Value.Trim();
                                        // Dictionary.Add throws on a repeated Hostname; the catch
                                        // below logs it and the entries added up to that point
                                        // stay in HostDic.
                                        HostDic.Add(HostDescription, RememberPK);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at ReadHostDescriptionsXML:  " + ex.Message.ToString() + " ]");              
                }
            }
        }

        /// <summary>
        /// Applies one change to HostDescriptions.xml: "deleteUser" removes the user's whole
        /// element, while "modifyUser" replaces one HostDesc element using an entry from hDList.
        /// The whole list is not written back; it only supplies the entry for hostDesc.
        /// </summary>
        public void WriteHostDescriptionsXML(List<string> hDList, string modifyValue, string hostDesc)
        {
            string path = App.dataPath + "HostDescriptions.xml";
            IniFile MyIniFile = new IniFile("JALVERASettings.ini");
            string userName = MyIniFile.Read("Username", "DesktopIconClick");
            string encUsername1 = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName));
            encUsername1 = XmlConvert.EncodeName(encUsername1);

            string[] temp = null;
            if (modifyValue == "modifyUser")
            {
                // The loop stops at the first entry whose host part equals hostDesc ignoring case;
                // if none matches, temp holds the split of the last entry, and an empty list
                // leaves it null.
                foreach (string hdListForInterval in hDList)
                {
                    temp = hdListForInterval.Split('|');
                    if (!string.IsNullOrEmpty(hostDesc) && temp[0].ToLower() == hostDesc.ToLower())
                        break;
                }
            }
            // The field count picks the attribute layout below; for example "pc1|k|u|p" gives 4
            // and writes Hostname, Hostkey, Hostwinuser and Hostwinpass, while "pc1|u|p" gives 3
            // and writes no Hostkey.
            int lenTemp = temp != null ? temp.Length : 0;
            XmlDocument oldxmlDoc = new XmlDocument();
            oldxmlDoc.XmlResolver = null;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    oldxmlDoc.Load(path);
                }
                else
                {
                    // A missing file is created at once with the RemotePC root and an empty
                    // element for this user, so the XDocument.Load below always has a file to
                    // read.
                    XmlElement root = oldxmlDoc.CreateElement(string.Empty, "RemotePC", string.Empty);
                    oldxmlDoc.AppendChild(root);
                    XmlElement root1 = oldxmlDoc.CreateElement(string.Empty, encUsername1, string.Empty);
                    root.AppendChild(root1);
                    oldxmlDoc.Save(path);
                }
            }
            catch (Exception e1)
            {
                RPCFTLog.WriteLogFile("Exception @ writehostdesc: " + e1.ToString());
            }
            try
            {
                XmlNode Node = oldxmlDoc.DocumentElement;
                if (oldxmlDoc.SelectNodes(Node.Name.ToString()) != null)
                {
                    // The file is reloaded as an XDocument, which is what is edited and saved; the
                    // XmlDocument above is only used to create the file or check the root.
                    XDocument xDoc = XDocument.Load(path);
                    var elements = xDoc.Descendants("RemotePC").Descendants(encUsername1).FirstOrDefault();
                    if (elements != null)
                    {
                        if (modifyValue == "deleteUser")
                        {
                            // Deleting the user drops every host of that user and returns without
                            // adding anything.
                            elements.Remove();
                            xDoc.Save(path);
                            return;
                        }
                        else
                        {
                            // The old element for the host is found by an exact, case-sensitive
                            // Hostname match and removed before the new one is added, so each host
                            // appears once per user.
                            XElement hostNames = xDoc.Descendants("RemotePC").Descendants(encUsername1).Descendants("HostDesc").Where(m => (string)m.Attribute("Hostname") == temp[0]).FirstOrDefault();
                            if (hostNames != null)
                            {
                                hostNames.Remove();
                                xDoc.Save(path);
                            }
                        }
                    }
                    if (elements != null)
                    {
                        try
                        {
                            // Any count other than 2, 3 or 4 adds nothing; in that case the old
                            // element for the host has already been removed and saved above.
                            switch (lenTemp)
                            {
                                case 4:
                                    // Each added element gets IsEnabled set to "1" whatever it had
                                    // before.
                                    xDoc.Descendants("RemotePC").Descendants(encUsername1).FirstOrDefault().Add(new XElement("HostDesc",
                                                    new XAttribute("Hostname", temp[0]),
                                                    new XAttribute("Hostkey", temp[1]),
                                                    new XAttribute("Hostwinuser", temp[2]),
                                                    new XAttribute("Hostwinpass", temp[3]),
                                                    new XAttribute("IsEnabled", "1")

                                                  )
                                    );
                                    xDoc.Save(path);
                                    break;
                                case 3:
                                    xDoc.Descendants("RemotePC").Descendants(encUsername1).FirstOrDefault().Add(new XElement("HostDesc",
                                                    new XAttribute("Hostname", temp[0]),
                                                    new XAttribute("Hostwinuser", temp[1]),
                                                    new XAttribute("Hostwinpass", temp[2]),
                                                    new XAttribute("IsEnabled", "1")
                                                  )
                                    );
                                    xDoc.Save(path);
                                    break;
                                case 2:
                                    xDoc.Descendants("RemotePC").Descendants(encUsername1).FirstOrDefault().Add(new XElement("HostDesc",
                                                     new XAttribute("Hostname", temp[0]),
                                                     new XAttribute("Hostkey", temp[1]),
                                                     new XAttribute("IsEnabled", "1")
                                                   )
                                     );
                                    xDoc.Save(path);
                                    break;
                            }
                        }
                        catch (Exception e512)
                        {
                            RPCFTLog.WriteLogFile("Inner exception @ WriteHost if:" + e512.ToString());
                        }
                    }
                    else
                    {
                        try
                        {
                            // The user has no element yet, so one is created under the root with
                            // the new HostDesc as its first child.
                            switch (lenTemp)
                            {
                                case 4:

                                    xDoc.Descendants("RemotePC").FirstOrDefault().Add(new XElement(encUsername1, new XElement("HostDesc",
                                                    new XAttribute("Hostname", temp[0]),
                                                    new XAttribute("Hostkey", temp[1]),
                                                    new XAttribute("Hostwinuser", temp[2]),
                                                    new XAttribute("Hostwinpass", temp[3]),
                                                    new XAttribute("IsEnabled", "1")

                                               )
                                               )
                                   );
                                    xDoc.Save(path);
                                    break;
                                case 3:
                                    xDoc.Descendants("RemotePC").FirstOrDefault().Add(new XElement(encUsername1,
                                                    new XElement("HostDesc",
                                                    new XAttribute("Hostname", temp[0]),
                                                    new XAttribute("Hostwinuser", temp[1]),
                                                    new XAttribute("Hostwinpass", temp[2]),
                                                    new XAttribute("IsEnabled", "1")
                                              )
                                              )
                                  );
                                    xDoc.Save(path);
                                    break;
                                case 2:
                                    xDoc.Descendants("RemotePC").FirstOrDefault().Add(new XElement(encUsername1,
                                                    new XElement("HostDesc",
                                                    new XAttribute("Hostname", temp[0]),
                                                    new XAttribute("Hostkey", temp[1]),
                                                    new XAttribute("IsEnabled", "1")
                                                  )
                                                  )
                                                 );
                                    xDoc.Save(path);
                                    break;
                            }
                        }
                        catch (Exception e5)
                        {
                            RPCFTLog.WriteLogFile("Inner exception @ WriteHost else:" + e5.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at WriteHostDescriptionsXML:  " + ex.Message.ToString() + " ]");              
            }
        }

        /// <summary>
        /// Same pattern as AddToHostDescriptionXML for HostDescRM.xml: entries are
        /// "host|rememberKey", and the full list is handed to WriteHostDescriptionsRMXML, which
        /// rewrites the file from it.
        /// </summary>
        public void AddToHostDescriptionRMXML(string HostDes, string RememberKey)
        {
            lock (_lockXMLObject)
            {
                IniFile MyIniFile = new IniFile("JALVERASettings.ini");
                List<string> HDList = new List<string>();
                try
                {
                    XmlDocument dom = new XmlDocument();
                    dom.XmlResolver = null;
                    if (System.IO.File.Exists(App.dataPath + "HostDescRM.xml"))
                    {
                        dom.Load(App.dataPath + "HostDescRM.xml");
                        XmlNodeList PCan = dom.SelectNodes("/RemotePC");
                        XmlNode PCnode = PCan[0];
                        string userName = MyIniFile.Read("Username", "DesktopIconClick");
                        string encUsername1 = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName));
                        encUsername1 = XmlConvert.EncodeName(encUsername1);

                        XmlNode xm2 = PCnode.SelectSingleNode(encUsername1);
                        bool IsHostFound = false;
                        if (xm2 != null)
                        {
                            if (xm2.HasChildNodes)
                            {
                                foreach (XmlNode z in xm2.ChildNodes)
                                {
                                    if (z.Attributes.Count >= 2)
                                    {
                                        string HDValue = string.Empty;
                                        // Unlike the key file, both sides are trimmed here before
                                        // comparing.
                                        if (HostDes.Trim() == z.Attributes.GetNamedItem("Hostname").Value.Trim())
                                        {
                                            // A matching host with an empty RememberKey adds
                                            // nothing, so the rewrite drops that host from the
                                            // file.
                                            if (!string.IsNullOrEmpty(RememberKey))
                                            {
                                                HDValue = HostDes.Trim() + "|" + RememberKey;
                                            }
                                            IsHostFound = true;
                                        }
                                        else if (z.Attributes.Count == 2 && !string.IsNullOrEmpty(z.Attributes.GetNamedItem("RememberKey").Value.Trim()))
                                        {
                                            HDValue = z.Attributes.GetNamedItem("Hostname").Value.Trim() + "|" + z.Attributes.GetNamedItem("RememberKey").Value.Trim();
                                        }
                                        if (!string.IsNullOrEmpty(HDValue))
                                            HDList.Add(HDValue);

                                    }
                                }
                            }
                        }
                        // A new host is added only with a non-empty RememberKey, so an empty key
                        // for an unknown host changes nothing in the list.
                        if (!IsHostFound && !string.IsNullOrEmpty(RememberKey))
                        {
                            HDList.Add(HostDes.Trim() + "|" + RememberKey);
                        }

                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(RememberKey))
                        {
                            HDList.Add(HostDes.Trim() + "|" + RememberKey);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at AddToHostDescriptionXML 1:  " + ex.Message.ToString() + " ]");
                }
                try
                {
                    WriteHostDescriptionsRMXML(HDList);
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at AddToHostDescriptionXML 2:  " + ex.Message.ToString() + " ]");
                }
            }
        }

        /// <summary>
        /// Deletes HostDescRM.xml and writes it again from hDList alone. The new document holds one
        /// RemotePC root with one element for the current user, so elements of other users in the
        /// old file are not carried over.
        /// </summary>
        public void WriteHostDescriptionsRMXML(List<string> hDList)
        {
            string path = App.dataPath + "\\" + "HostDescRM.xml";
            IniFile MyIniFile = new IniFile("JALVERASettings.ini");
            string userName = MyIniFile.Read("Username", "DesktopIconClick");
            string encUsername1 = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName));
            encUsername1 = XmlConvert.EncodeName(encUsername1);
            try
            {
                // A failed delete is swallowed; the XmlTextWriter below then overwrites the file
                // or fails and logs.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch (Exception) { }
            try
            {
                XmlTextWriter wr = new XmlTextWriter(path, System.Text.Encoding.UTF8);
                wr.Formatting = Formatting.Indented;
                wr.WriteStartDocument();
                wr.WriteStartElement("RemotePC");
                wr.WriteStartElement(encUsername1);
                foreach (string hdListForInterval in hDList)
                {
                    // Each entry needs at least two '|'-separated fields; a "host|key" string
                    // becomes one HostDesc with Hostname and RememberKey attributes.
                    string[] temp = hdListForInterval.Split('|');
                    wr.WriteStartElement("HostDesc");
                    wr.WriteAttributeString("Hostname", temp[0]);
                    wr.WriteAttributeString("RememberKey", temp[1]);
                    wr.WriteEndElement();
                }
                // An empty list still writes a NoHosts child, so the user's element is never
                // empty; readers skip it because it has no attributes.
                if(hDList.Count==0)
                {
                    wr.WriteStartElement("NoHosts");
                    wr.WriteEndElement();
                }
                // The two end calls close the user element and then RemotePC, in the reverse order
                // they were opened.
                wr.WriteEndElement();
                wr.WriteEndElement();
                wr.WriteEndDocument();
                wr.Flush();
                wr.Close();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("[ Exception ] [ " + DateTime.Now.ToString() + " ] [ exception at WriteHostDescRMsXML:  " + ex.Message.ToString() + " ]");              
            }
        }

        /// <summary>
        /// Returns true when the key needs Base64 before storage: it fails the allowed-character
        /// pattern, or it holds a character in the Unicode OtherLetter category, a letter with
        /// diacritics, or a '|'. The '|' check matters because '|' is the field separator in the
        /// host lists.
        /// </summary>
        public bool IsSpecialCharacterForPK(string PK)
        {
            bool result = false;
            bool SpecialChar = false;

            Regex r = new Regex(@"^[a-zA-Z0-9-/!/@/#/$/%/^/&/*\""/(/)/{/}/;/'\/:/'/<\[\]/,/>/?/ /./=/+/`/~/_//-s]+$");
            if (!r.IsMatch(PK))
            {
                SpecialChar = true;
            }

            char[] specialCharacters = PK.ToCharArray();
            foreach (var item in specialCharacters)
            {
                // SpecialChar and the '|' test do not depend on the character, so when either is
                // set the first character ends the loop with true.
                if ((Char.GetUnicodeCategory(item) == UnicodeCategory.OtherLetter) || SpecialChar || IsLetterWithDiacritics(item) || PK.Contains("|"))
                {
                    result=true; break;
                }
                else result = false;
            }
            return result;
        }

        /// <summary>
        /// Keys that pass the check are stored as typed; others become the Base64 of their UTF-8
        /// bytes, which uses only characters the pattern accepts and contains no '|'.
        /// </summary>
        public string ConvertToBase64ForPK(string HostKey)
        {
            if (IsSpecialCharacterForPK(HostKey))
            {
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(HostKey));
            }
            else
                return HostKey;
        }

        /// <summary>
        /// An empty PK removes the host's authentication setting from the codec JSON; otherwise
        /// every session whose machineID equals HostMacID gets its personal key updated to PK.
        /// </summary>
        public void UpdateHostKeyAtCodecJson(string HostMacID, string PK)
        {
            if (string.IsNullOrEmpty(PK))
            {
                PerformanceCodec.PerformanceCodecJson.Instance.RemoveJsonSettingAuthentication(HostMacID);
                return;
            }
            List<PerformanceCodec.SessionSettings> SessionSettingList = GetSessionSettingList();

            // A null list, from a failed read, or an empty list means nothing is updated.
            if (SessionSettingList != null && SessionSettingList.Count > 0)
            {
                SessionSettingList.ForEach(x =>
                {
                    // Equals here is an ordinal, case-sensitive string comparison, and entries
                    // with no machineID are skipped.
                    if (x.machineID != null && x.machineID.Equals(HostMacID))
                    {
                        PerformanceCodec.PerformanceCodecJson.Instance.UpdateJsonSettingPersonalKey(x.machineID, PK);
                    }
                });
            }
        }

        /// <summary>
        /// Reads the codec settings file and returns its session list; the completion flag is not
        /// used, and any exception is logged and turned into a null return.
        /// </summary>
        public List<PerformanceCodec.SessionSettings> GetSessionSettingList()
        {
            try
            {
                bool ReadCodecFilecomplete;
                return PerformanceCodec.PerformanceCodecJson.Instance.ReadJsonSettingsFile(out ReadCodecFilecomplete).sessionSettings;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ GetSessionSettingList - PHK : " + ex.ToString());
                return null;
            }
        }

        #region Command Line Viewer
        /// <summary>
        /// Switches the window into command-line viewer layout: a fixed 750 by 500 minimum size,
        /// every transfer, connecting and print grid hidden, and only CommandLineGrid shown.
        /// </summary>
        private void UpdateCommandLineUIOnStart()
        {
            try
            {
                this.MinHeight = 500;
                this.Height = 500;
                this.Width = 750;
                this.MinWidth = 750;

                ChromeWindowGrid.Visibility = System.Windows.Visibility.Hidden;
                NormalFT.Visibility = System.Windows.Visibility.Hidden;
                ConnectingGrid.Visibility = System.Windows.Visibility.Hidden;
                ConnectingGridRequest.Visibility = System.Windows.Visibility.Hidden;
                FTProgress.Visibility = System.Windows.Visibility.Hidden;
                FTPrint.Visibility = System.Windows.Visibility.Hidden;
                CommandLineGrid.Visibility = System.Windows.Visibility.Visible;

                // Setting the chrome to null removes the custom WindowChrome so the viewer uses
                // the standard window frame.
                System.Windows.Shell.WindowChrome.SetWindowChrome(this, null);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateCommandLineUIOnStart : " + e.ToString());
            }
        }
        /// <summary>
        /// Hides the connecting overlay, replaces any running receive thread with a new one, then
        /// loads the console welcome text with marking turned off.
        /// </summary>
        private void StartCommandLineViewer()
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate
                {
                    ConnectingGrid.Visibility = System.Windows.Visibility.Hidden;
                });

                // Only one receive thread should read from the shared socket; a live previous
                // thread is aborted before the new one is created.
                if (ReceiveCommandLineDataThread != null && ReceiveCommandLineDataThread.IsAlive)
                {
                    ReceiveCommandLineDataThread.Abort();
                }
                ReceiveCommandLineDataThread = new Thread(new ThreadStart(ReceiveDataFromWebSocketHostForCommandLineViewer));
                if (ReceiveCommandLineDataThread != null)
                {
                    ReceiveCommandLineDataThread.Start();
                }
                // Console changes must run on the UI thread, so they go through the Dispatcher as
                // well.
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (MethodInvoker)delegate
                {
                    consoleControl.LoadWelcome();
                    consoleControl.bMarkEnabled = false;
                });
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ StartCommandLineViewer : " + e.ToString());
            }
        }
        /// <summary>
        /// Loops while webSock is set. Each pass reads one byte, and only a byte of 113 is followed
        /// by a 4-byte length and a UTF-8 payload that is written to the console in white; other
        /// bytes are dropped and the next byte is read.
        /// </summary>
        private void ReceiveDataFromWebSocketHostForCommandLineViewer()
        {
            RPCFTLog.WriteLogFile("WEBSOCK: Receive Data: Start");
            try
            {
                while (webSock != null)
                {
                    if (webSock.isConnected)
                    {
                        RPCFTLog.WriteLogFile("WEBSOCK: Ready to Receive Data");
                        byte[] ReadBuf = new byte[1];
                        SocketCommunication.GetInstance.Receive(ref ReadBuf, 1, -1, 0);
                        if (ReadBuf[0] == 113)
                        {
                            byte[] lengthBuf = new byte[4];
                            SocketCommunication.GetInstance.Receive(ref lengthBuf, 4, 0, 0);
                            int len = BitConverter.ToInt32(lengthBuf, 0);
                            // A negative length ends the loop instead of reaching the array
                            // allocation; zero allocates an empty buffer and writes an empty
                            // string.
                            if (len < 0)
                            {
                                RPCFTLog.WriteLogFile("WEBSOCK: Invalid data length received: " + len);
                                break;
                            }
                            byte[] buffer = new byte[len];
                            SocketCommunication.GetInstance.Receive(ref buffer, len, 0, 0);
                            string strData = Encoding.UTF8.GetString(buffer, 0, len);
                            consoleControl.WriteOutput(strData, System.Windows.Media.Colors.White);
                        }
                    }
                }
            }
            catch (SocketException ex)
            {
                RPCFTLog.WriteLogFile("exception: " + ex.ToString());
            }
        }
        #endregion

        #region Clear Old Log Files
        /// <summary>
        /// Deletes transfer and printer log files in App.dataPath once the date in their name is
        /// more than seven days old. Only paths shorter than 260 characters, whose name contains
        /// one of the two log prefixes and whose extension is exactly ".txt", are considered.
        /// </summary>
        private void ClearOlderFTLogs()
        {
            try
            {
                List<string> logsFTList = Directory.EnumerateFiles(App.dataPath).Where(x => x.Length < 260).Where(y => y.Contains("RPCFTlogfile_") || y.Contains("RPCFTPrinterlogfile_")).Where(x => new FileInfo(x).Extension == ".txt").ToList();
                // Taking now once keeps the cutoff the same for every file in this pass.
                DateTime today = DateTime.Now;
                List<string> filesListToDelete = logsFTList.Where(x => IsFTOldLogFile(x, today)).ToList();
                if (filesListToDelete != null && filesListToDelete.Count > 0)
                {
                    filesListToDelete.ForEach(x =>
                    {
                        try
                        {
                            // Delete failures, such as a file still open, are ignored per file so
                            // the remaining files are still tried.
                            System.IO.File.Delete(x);
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ ClearOlderFTLogs : " + e.ToString());
            }
        }
        /// <summary>
        /// get date for log files and check whether it is older than 1 week from today.
        /// </summary>
        private bool IsFTOldLogFile(string filepath, DateTime today)
        {
            bool ret = false;
            try
            {
                // The date is the third '_'-separated token of the name without extension; names
                // with fewer than three tokens are kept.
                List<string> arrStr = System.IO.Path.GetFileNameWithoutExtension(filepath).Split('_').ToList();
                if (arrStr != null && arrStr.Count >= 3)
                {
                    string strDate = arrStr[2];
                    if (!string.IsNullOrEmpty(strDate))
                    {
                        if (IsFTLogOlderthan1Week(strDate, today))
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ IsFTOldLogFile : " + e.ToString());
            }
            return ret;
        }
        private bool IsFTLogOlderthan1Week(string sdate, DateTime today)
        {
            bool ret = false;
            try
            {
                // The token must be 14 digits in day, month, year, hour, minute, second order;
                // anything else throws, is swallowed, and the file counts as not old.
                DateTime date = DateTime.ParseExact(sdate, "ddMMyyyyHHmmss", CultureInfo.InvariantCulture);
                double TotalDays = (today - date).TotalDays;
                // The test is strictly greater than seven, so a file exactly seven days old is
                // kept until the next run past that point.
                if (TotalDays > 7)
                {
                    ret = true;
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }
        #endregion

        #region byte swapping
        /// <summary>
        /// Reverses the two bytes: 0x1234 becomes 0x3412. The masks after the shifts keep sign
        /// extension from a negative value out of the result.
        /// </summary>
        public static Int16 SwapInt16(Int16 v)
        {
            return (Int16)(((v & 0xff) << 8) | ((v >> 8) & 0xff));
        }

        public static UInt16 SwapUInt16(UInt16 v)
        {
            return (UInt16)(((v & 0xff) << 8) | ((v >> 8) & 0xff));
        }

        /// <summary>
        /// Swaps each 16-bit half and exchanges the halves: 0x11223344 gives low half 0x3344 to
        /// 0x4433 moved to the top and high half 0x1122 to 0x2211 at the bottom, so 0x44332211.
        /// </summary>
        public static Int32 SwapInt32(Int32 v)
        {
            return (Int32)(((SwapInt16((Int16)v) & 0xffff) << 0x10) |
                            (SwapInt16((Int16)(v >> 16)) & 0xffff));
        }

        public static UInt32 SwapUInt32(UInt32 v)
        {
            return (UInt32)(((SwapUInt16((UInt16)v) & 0xffff) << 0x10) |
                            (SwapUInt16((UInt16)(v >> 16)) & 0xffff));
        }

        /// <summary>
        /// Same scheme one level up: each 32-bit half is byte-swapped and the halves exchanged,
        /// with the 0xffffffffL masks keeping sign bits from a negative half out of the other half.
        /// </summary>
        public static Int64 SwapInt64(Int64 v)
        {
            return (Int64)(((SwapInt32((Int32)v) & 0xffffffffL) << 0x20) |
                            (SwapInt32((Int32)(v >> 32)) & 0xffffffffL));
        }

        public static UInt64 SwapUInt64(UInt64 v)
        {
            return (UInt64)(((SwapUInt32((UInt32)v) & 0xffffffffL) << 0x20) |
                            (SwapUInt32((UInt32)(v >> 32)) & 0xffffffffL));
        }
        #endregion
        #region convert paths
        /// <summary>
        /// Converts a remote path into a drive-letter form for display or use on this side. A
        /// hostOsType of "1" returns the input untouched.
        /// </summary>
        public string WindowsPath(string filepath)
        {
            if(App.hostOsType == "1")
            {
                return filepath;
            }
            // For forward-slash paths, backslashes and colons are removed first so they cannot mix
            // with the separators produced from the slashes.
            if(filepath.Contains('/'))
            {
                filepath = filepath.Replace("\\", "").Replace(":","");
            }
            filepath = filepath.Replace('/', '\\');
            // A lone "\" is returned as is; any other path loses its leading backslashes before
            // the drive letter is added.
            if (filepath != "\\")
            {
                filepath = filepath.TrimStart('\\');
                // For a Helpdesk product with a Mac host, or when JALVERA_FT_H_OSTYPE is 7, the
                // path is returned after the slash change and trim, without a drive colon.
                if ((App.strProductname == "Helpdesk" && App.ISHostMAC) || JALVERA_FT_H_OSTYPE == 7)
                    return filepath;
                // Example with hostOsType "2": "/C/Users" becomes "\C\Users", then "C\Users", and
                // a colon goes before the first backslash, giving "C:\Users". A bare "/C" becomes
                // "C", and the length-1 branch makes it "C:\".
                if (App.hostOsType != "4" && !filepath.Contains(':'))
                {
                    int pos = filepath.IndexOf('\\');
                    if (pos != -1)
                    {
                        filepath = filepath.Insert(pos, ":");
                    }
                    else if (filepath.Length == 1)
                    {
                        filepath = filepath.Insert(1, ":");
                        filepath = filepath.Insert(2, "\\");
                    }
                }
            }
            return filepath;
        }
        #endregion

    }
}
