/*
 * Reply to a database execute with untyped Data; DatabaseExecuteSelectResponse shapes a result as
 * column names plus rows of values.
 */
using System.Collections.Generic;

namespace ZalleZo.LocalApp.Models.ServerToClient
{
    public class DatabaseExecuteAcknowledgeData : ServerToClientAcknowledgeData
    {
        public object Data { get; set; }
    }

    public class DatabaseExecuteSelectResponse
    { 
        public List<string> Columns { get; set; }
        public List<List<object>> Rows { get; set; }
    }
}
