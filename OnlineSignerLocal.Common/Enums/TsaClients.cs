/*
 * A single TSA client choice, Default, which is also the zero value.
 */
namespace OnlineSignerLocal.Common.Enums
{
    public enum TsaClients
    {
        Default = 0
    };
}
