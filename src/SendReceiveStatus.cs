namespace BE
{
    /// <summary>
    /// The result of a connect, send or receive: the result status and the message.
    /// </summary>
    public class SendReceiveStatus
    {
        public Status Status { get; private set; }
        public string Message { get; private set; }

        public SendReceiveStatus(Status status, string message)
        {
            this.Status = status;
            this.Message = message;
        }
    }
}
