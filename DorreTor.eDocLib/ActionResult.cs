namespace DorreTor.eDocLib
{
    public enum ActionStatus
    {
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// Outcome of an action on a container, such as Sign: its status and a text saying why.
    /// </summary>
    public class ActionResult
    {
        public ActionResult(ActionStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public ActionStatus Status { get; }
        public string Message { get; }

        public override string ToString() => $"{Status}: {Message}";
    }
}
