/*
 * Returns TSA client names as plain strings, as an Output for LogicResult.
 */
using System.Collections.Generic;

namespace OnlineSignerLocal.Model.Outputs
{
    public class TsaClientsOutput : Output
    {
        public List<string> TsaClients { get; set; }

        public TsaClientsOutput()
        {
        }
    }
}
