/*
 * Defines the shape of the settings JSON that PerformanceCodecJson reads and writes with
 * Newtonsoft.Json: a registration block, a few flags, and a list of per-machine session settings,
 * each holding an authentication object with the stored keys. Public fields and properties are
 * both serialized.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PerformanceCodec
{
    public class PerformanceSettingsJsonData
    {
        [JsonProperty(PropertyName = "registration")]
        public PerformanceRegistration registration;
        public bool isRegistrationValid { get; set; }
        public int inactivityTimeout { get; set; }
        public string recordingFilePath { get; set; }
        /// <summary>
        /// Entries are found by machineID. If the JSON has no sessionSettings, this property stays
        /// null after deserializing.
        /// </summary>
        [JsonProperty(PropertyName = "sessionSettings")]
        public List<SessionSettings> sessionSettings { get; set; }
    }

    public class PerformanceRegistration
    {
        public string emailAddress { get; set; }
        public string brokerServer { get; set; }
        public string userName { get; set; }
        public string machineID { get; set; }
        public string token { get; set; }
    }

    public class SessionSettings
    {
        public string machineID { get; set; }
        public authentication authentication { get; set; }
    }

    public class authentication
    {
        public bool remember { get; set; }
        /// <summary>
        /// personalKey holds the AESEncrypted form and personalKeyV2 the encryptV2 form of the same
        /// key; clearing a key sets both to null.
        /// </summary>
        public string personalKey { get; set; }
        public string personalKeyV2 { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
    }
}
