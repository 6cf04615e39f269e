/*
 * Database message whose payload adds a query id and its parameters; the new Data property and
 * covariant GetData override let base-type callers receive this fuller payload.
 */
namespace ZalleZo.LocalApp.Models.ClientToServer
{
    public class DatabaseExecuteMessageData : DatabaseMessageData
    {
        public new DatabaseExecuteMessageDataData Data { private get; set; }

        public override DatabaseExecuteMessageDataData GetData()
        {
            return Data;
        }

        public class DatabaseExecuteMessageDataData : DatabaseMessageData.DatabaseMessageDataData
        {
            public long QueryId { get; set; }
            public object[] Params { get; set; }
        }
    }
}
