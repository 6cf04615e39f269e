/*
 * Client-to-server message whose Data payload carries a dictionary of header names to header
 * values.
 */
using System.Collections.Generic;

namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class ApiCredentialsAcknowledgeData : ClientToServerData
    {
        public ApiCredentialsAcknowledgeDataData Data { get; set; }
        public class ApiCredentialsAcknowledgeDataData 
        {
            public Dictionary<string, string> Headers { get; set; }
        }
    }
}
