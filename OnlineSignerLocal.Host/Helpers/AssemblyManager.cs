/*
 * Holds the entry assembly version, which is set once at startup and read afterwards.
 */
using System;

namespace OnlineSignerLocal.Host.Helpers
{
    public static class AssemblyManager
    {
        public static Version Version { get; private set; }

        public static void SetVersion(Version version) => Version = version;
    }
}
