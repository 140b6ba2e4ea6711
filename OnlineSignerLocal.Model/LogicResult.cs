/*
 * Carries an Output-derived result alongside an Error, and success means Error is null, whatever
 * Output holds.
 */
using OnlineSignerLocal.Common;
using OnlineSignerLocal.Model.Outputs;

namespace OnlineSignerLocal.Model
{
    public class LogicResult<TOutput> where TOutput : Output
    {
        public TOutput Output { get; set; }
        public Error Error { get; set; }
        public bool IsSuccess => Error == null;

        public LogicResult()
        {
        }
    }
}
