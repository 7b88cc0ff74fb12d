using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Something the user did, queued in the local store until it has been consumed (sent to the
    /// server or to the other devices). Data is the payload; its type is fixed by Code.
    /// </summary>
    public abstract class Action
    {
        public long ID { get; set; }
        public ActionCode Code { get; set; }
        public DateTime Date { get; set; }
        public ActionStatus Status { get; set; }
        public object Data { get; set; }

        protected Action(ActionCode code, long id, DateTime date, ActionStatus status, object data)
        {
            Code = code;
            ID = id;
            Date = date;
            Status = status;
            Data = data;
        }
    }
}
