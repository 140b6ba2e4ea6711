/*
 * Adds the host address and port to the network ACL only when the stored Host register value
 * changed, so an unchanged address is not added again.
 */
using AppManager;
using LogManager;

namespace OnlineSignerLocal.Host.Helpers
{
    public class NetAclManager
    {
        public static void Add(string address, string portnumber)
        {
            if (RegisterManager.Set("Host", address + ":" + portnumber))
            {
                NetAcl.AddAddress(address, portnumber);
                LoggerFormat.StoreLogs($"Register Host & Port  (netacl)", LogLevel.INFO);
            }
        }
    }
}
