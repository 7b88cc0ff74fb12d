using System;

namespace APICommon
{
    /// <summary>
    /// The answer of a vendor API operation: whether it worked, and a message (the reason when it
    /// did not, or the operation's data).
    /// </summary>
    public class OperationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return String.Format("OperationResponse Success[{0}] Message[{1}]", Success, Message);
        }
    }
}
