/*
 * Returns format names as plain strings, as an Output for LogicResult.
 */
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Outputs
{
    public class SignFormatsOutput : Output
    {
        public List<string> SignFormats { get; set; }

        public SignFormatsOutput()
        {
        }
    }
}
