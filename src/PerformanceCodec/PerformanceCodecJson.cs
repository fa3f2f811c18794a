/*
 * Stores per-machine authentication keys in a JSON settings file and exposes them through one
 * lazily created shared instance. UpdateJsonSettingPersonalKey and RemoveJsonSettingAuthentication
 * read the whole file with ReadJsonSettingsFile, change the object in memory and write it all back
 * with CreateJsonPerformanceSettingFiles. Both hold the write lock for that whole read, change and
 * write, and the write method takes the same lock again, which Monitor allows on the thread that
 * already owns it. Each key is stored twice: once through AESEncrypted, with a password taken from
 * an INI file, and once through encryptV2. Failures are logged to RPCFTLog; reads retry, and
 * updates swallow their errors.
 */
using Newtonsoft.Json;
using ObbeZa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PerformanceCodec
{
    public class PerformanceCodecJson
    {
        /// <summary>
        /// Private, so the Instance property is the only way to get an object.
        /// </summary>
        private PerformanceCodecJson()
        {
        }

        private static object _lockInstanceObject = new object();
        private static PerformanceCodecJson instance = null;
        /// <summary>
        /// Each Substring drops the last backslash and what follows it, so a dataPath of C:\A\B\C
        /// gives tempPath C:\A\B and pathForCodec C:\A. dataPath needs at least two backslashes;
        /// otherwise LastIndexOf returns -1, Substring(0, -1) throws, and the type fails to
        /// initialize.
        /// </summary>
        public static string tempPath = App.dataPath.Substring(0, App.dataPath.LastIndexOf("\\"));
        public static string pathForCodec = tempPath.Substring(0, tempPath.LastIndexOf("\\"));
        public static string pathForPVCodecJson = pathForCodec + @"\RemotePC Performance Viewer\";
        /// <summary>
        /// An instance field built from the static folder, so every caller of Instance reads and
        /// writes this one file.
        /// </summary>
        public string Settings_PVCodecpath = pathForPVCodecJson + "settings.json";
        public static PerformanceCodecJson Instance
        {
            get
            {
                try
                {
                    // Checked once outside the lock to skip locking when the instance exists, and
                    // again inside so two threads that both saw null build only one instance.
                    if (instance == null)
                    {
                        lock (_lockInstanceObject)
                        {
                            if (instance == null)
                                instance = new PerformanceCodecJson();
                        }
                    }

                    return instance;
                }
                catch (Exception exp)
                {
                    // On an exception the current value of instance is returned, which may still
                    // be null.
                    RPCFTLog.WriteLogFile("Exception @ Performance Codec-Instance [" + exp.ToString() + "]");
                    return instance;
                }
            }
        }

        private static object lockMethodCreateJsonPerformanceSettingFiles = new object();
        /// <summary>
        /// Replaces the whole settings file with the serialized object and creates the folder first
        /// if needed. Errors are logged and rethrown, so the caller's catch decides what happens.
        /// </summary>
        private void CreateJsonPerformanceSettingFiles(PerformanceSettingsJsonData PerformanceSettingsJsonData)
        {
            try
            {

                lock (lockMethodCreateJsonPerformanceSettingFiles)
                {
                    if (!Directory.Exists(pathForPVCodecJson))
                    {
                        Directory.CreateDirectory(pathForPVCodecJson);
                    }

                    // A StreamWriter opened on a path truncates an existing file, so anything not
                    // in the passed object is lost.
                    using (StreamWriter sw = new StreamWriter(Settings_PVCodecpath))
                    {
                        var writer = new JsonSerializer();
                        writer.Serialize(sw, PerformanceSettingsJsonData);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Performance Codec- - CreateJsonPerformanceSettingFiles retries : " + ex.ToString());
                throw;
            }
        }

        private static object lockMethodReadJsonSettingsFile = new object();
        /// <summary>
        /// Makes up to five attempts, sleeping 500 ms after each of the first four failures, which
        /// is about 2 s of waiting in all. b_Read tells a missing file apart from a failed read,
        /// since both return null.
        /// </summary>
        public PerformanceSettingsJsonData ReadJsonSettingsFile(out bool b_Read)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    lock (lockMethodReadJsonSettingsFile)
                    {
                        PerformanceSettingsJsonData jsonObject = null;

                        // A missing file is not an error here: the method returns null with b_Read
                        // true, and UpdateJsonSettingPersonalKey takes that as a request to create
                        // the file.
                        if (System.IO.File.Exists(Settings_PVCodecpath))
                        {
                            using (StreamReader sr = new StreamReader(Settings_PVCodecpath))
                            {
                                jsonObject = JsonConvert.DeserializeObject<PerformanceSettingsJsonData>(sr.ReadToEnd());
                                sr.Close();
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Performance Codec-ReadJsonSettingsFile File Doesn't Exits to Read");
                        }

                        b_Read = true;
                        return jsonObject;
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Codec- - ReadJsonSettingsFile  retries : " + ex.ToString());
                    retries++;
                    // retries reaches 1 to 4 on the first four failures, which loop again; on the
                    // fifth failure it reaches 5 and the method gives up with b_Read false.
                    if (retries < 5)
                    {
                        System.Threading.Thread.Sleep(500);//0.5 Second
                        continue;
                    }
                    else
                    {
                        b_Read = false;
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Sets or clears the key for one machine entry and creates the entry, or the whole file,
        /// when it is absent. Nothing is written if the read failed.
        /// </summary>
        public void UpdateJsonSettingPersonalKey(string MachineId, string personalKey)
        {
            // One lock around the read, the change and the write, so two updates do not each
            // write back their own stale copy.
            lock (lockMethodCreateJsonPerformanceSettingFiles)
            try
            {

                bool settingsRead = false;
                PerformanceSettingsJsonData jsonObject = this.ReadJsonSettingsFile(out settingsRead);

                if (jsonObject != null)
                {
                    // The lookup is repeated on each line below and always finds the first entry
                    // with this machineID, so when there are duplicates, only that first one
                    // changes. A file whose sessionSettings is missing makes this throw, and the
                    // catch below logs it.
                    if (jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault() != null)
                    {
                        if (jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault().authentication == null)
                        {
                            jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault().authentication = new authentication();
                        }

                        // Any non-empty key is encrypted both ways; an empty string sets both
                        // stored fields to null.
                        if (personalKey != string.Empty)
                        {
                            jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault().authentication.personalKey = AESEncrypted(personalKey);
                            jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault().authentication.personalKeyV2 = PerformanceV2.Instance.encryptV2(personalKey);
                        }
                        else
                        {
                            jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault().authentication.personalKey = null;
                            jsonObject.sessionSettings.Where(a => a.machineID == MachineId).FirstOrDefault().authentication.personalKeyV2 = null;
                        }

                        CreateJsonPerformanceSettingFiles(jsonObject);
                    }
                    else //if jsonObject.sessionSettings doesn't have the entry for machineID create entry and save it with updated PK
                    {
                        SessionSettings ss = new SessionSettings();

                        ss.machineID = MachineId;

                        ss.authentication = new authentication();

                        if (personalKey != string.Empty)
                        {
                            ss.authentication.personalKey = AESEncrypted(personalKey);
                            ss.authentication.personalKeyV2 = PerformanceV2.Instance.encryptV2(personalKey);
                        }
                        else
                        {
                            ss.authentication.personalKey = null;
                            ss.authentication.personalKeyV2 = null;
                        }

                        // A new entry is appended at the end of the list before the file is
                        // written.
                        jsonObject.sessionSettings.Add(ss);
                        CreateJsonPerformanceSettingFiles(jsonObject);
                    }
                }
                else if (settingsRead)
                {
                    //Create new json file if file doesn't exits and update PK
                    PerformanceSettingsJsonData newJsonObject = new PerformanceSettingsJsonData();

                    // Reached when the read worked but returned null, meaning the file did not
                    // exist. The new file gets an empty registration object and a one-entry
                    // sessionSettings list.
                    newJsonObject.registration = new PerformanceRegistration();

                    newJsonObject.sessionSettings = new List<SessionSettings>();

                    SessionSettings newSs = new SessionSettings();
                    newSs.machineID = MachineId;
                    newSs.authentication = new authentication();
                    // This branch has no empty-key check and passes the key straight to both
                    // encryptions.
                    newSs.authentication.personalKey = AESEncrypted(personalKey);
                    newSs.authentication.personalKeyV2 = PerformanceV2.Instance.encryptV2(personalKey);
                    newJsonObject.sessionSettings.Add(newSs);
                    CreateJsonPerformanceSettingFiles(newJsonObject);
                }
            }
            catch (Exception ex)
            {
                // Writing is the last step in each branch, so an exception from either encryption
                // means the file is left as it was.
                RPCFTLog.WriteLogFile("Exception @ Performance Codec-UpdateJsonSettingsAuthenticationPersonalKey [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Reads a Base64 value from the INI file, decodes it as ASCII to get the password, and
        /// passes the key, that password and an empty third argument to CryptLib.PKencrypt. Errors
        /// are logged and rethrown.
        /// </summary>
        public string AESEncrypted(string personalKey)
        {
            try
            {

                IniFile Ini = new IniFile("JALVERASettings.ini");

                string Decrypt_password = Ini.Read("SeaPerformance", "General Settings");
                // A value that is not valid Base64 throws FormatException here.
                byte[] data = Convert.FromBase64String(Decrypt_password);
                string actualPassword = System.Text.Encoding.ASCII.GetString(data);

                CryptLib _crypt = new CryptLib();
                return _crypt.PKencrypt(personalKey, actualPassword, "");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ Performance Codec-AESEncrypted [" + ex.Message + "]");
                throw;
            }
        }

        /// <summary>
        /// Deletes every session entry with this machineID and writes the file back. A missing
        /// file, or a failed read, leaves everything unchanged.
        /// </summary>
        public void RemoveJsonSettingAuthentication(string MachineID)
        {
            lock (lockMethodCreateJsonPerformanceSettingFiles)
            try
            {
                bool settingsRead = false;
                PerformanceSettingsJsonData jsonObject = this.ReadJsonSettingsFile(out settingsRead);


                if (jsonObject != null)
                {
                    // ToList copies the matches first, so removing them does not change the list
                    // while it is being enumerated.
                    jsonObject.sessionSettings.Where(a => a.machineID == MachineID).ToList().ForEach(x =>
                    {
                        jsonObject.sessionSettings.Remove(x);
                    });

                    // The file is rewritten even when no entry matched.
                    CreateJsonPerformanceSettingFiles(jsonObject);
                    RPCFTLog.WriteLogFile("RemoveJsonSettingAuthentication called for [" + MachineID + "]");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ Performance Codec-UpdateJsonSettingsAuthentication [" + ex.ToString() + "]");
            }
        }
    }
}
