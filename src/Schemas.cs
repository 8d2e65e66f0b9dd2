/*
 * JSON shapes for running settings, sites and per-site integration settings, with explicit
 * property names that override the global snake_case default.
 */
using System.Collections.Generic;
using Integrate.SharedSchemas;
using Newtonsoft.Json;

namespace IntegrateSystmOneService
{
    public class Schemas
    {
        public class RunningSettings : BaseRunningSettings
        {
            /// <summary>
            /// One entry per integration, deserialized from the list in the running settings.
            /// </summary>
            public List<IntegrationSettings> Settings { get; set; }
        }

        public class Sites
        {
            /// <summary>
            /// The explicit name keeps "SiteID" on the wire instead of the snake_case "site_id".
            /// </summary>
            [JsonProperty("SiteID")]
            public string SiteId { get; set; }
        }
        
        public class IntegrationSettings
        {
            [JsonProperty("cID")]
            public string CId { get; set; }
            [JsonProperty("tsID")]
            public string TsId { get; set; }
            
            //API STUFF
            [JsonProperty("Type")]
            public string Type { get; set; }
            /// <summary>
            /// Has no setter, so JSON input can't change it, and serialization always writes
            /// "localhost".
            /// </summary>
            [JsonProperty("hostName")]
            public string HostName => "localhost";
            /// <summary>
            /// Fixed in the same way; a port value in input JSON is ignored.
            /// </summary>
            [JsonProperty("port")]
            public int Port => 40700;
            [JsonProperty("api_key")]
            public string ApiKey { get; set; }
            [JsonProperty("device_id")]
            public string DeviceId { get; set; }
            [JsonProperty("device_version")]
            public string DeviceVersion => "ONEandALL";
            [JsonProperty("fileBackAsComment")]
            public bool FileBackAsComment { get; set; }
            [JsonProperty("filterOutVirtualAppointments")]
            public bool FilterOutVirtualAppointments { get; set; }
        }
    }
}
