// Stand-in for the host SDK's result of an action: whether it succeeded, and why not.
namespace ModuleShared
{
    public record ActionResult(bool Status, string Reason)
    {
        public static ActionResult Success => new(true, string.Empty);

        public static ActionResult FailureReason(string reason) => new(false, reason);
    }
}
