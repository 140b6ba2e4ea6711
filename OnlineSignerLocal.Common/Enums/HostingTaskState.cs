/*
 * Running and Stopped states; numbering starts at one, so the default zero matches neither.
 */
namespace OnlineSignerLocal.Common.Enums
{
    public enum HostingTaskState
    {
        Running = 1,

        Stopped = 2
    }
}
