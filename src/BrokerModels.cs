using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObbeZa
{
    /// <summary>The MESSAGE_TO that asks the broker to pass a connect request to the host.</summary>
    public class FTMessageTO
    {
        public string message_type { get; set; }
        public string to_machine_id { get; set; }
        public string to_username { get; set; }
        public FTMessageToDetails message_details { get; set; }
    }

    /// <summary>The connect request; fields left unset are not sent (older hosts get fewer).</summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class FTMessageToDetails
    {
        public string type { get; set; }
        public string hostdesc { get; set; }
        public string conntype { get; set; }
        public string vproxy { get; set; }
        public string hostOsname { get; set; }
        public string hostOspass { get; set; }
        public string reconnect { get; set; }
        public string allow_deny { get; set; }
        public string localip { get; set; }
        public string ip { get; set; }
        public string emailid { get; set; }
        public string unicode { get; set; }
        public string viewer_u_desc { get; set; }
        public string firstname { get; set; }
    }

    public class FTBrokerResponse
    {
        public string type { get; set; }
        public string from_machine_id { get; set; }
        public string desc { get; set; }
    }

    /// <summary>The broker's host list.</summary>
    public class HostsJsonData
    {
        public List<RemoteHostModel> host_details { get; set; }
    }

    public class RemoteHostModel
    {
        public string machine_id { get; set; }
        /// <summary>"0" offline, "1" online, "2" online with no user logged in, "3" online and idle.</summary>
        public string host_status { get; set; }
    }
}
