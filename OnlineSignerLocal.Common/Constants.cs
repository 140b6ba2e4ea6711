namespace OnlineSignerLocal.Common
{
    /// <summary>
    /// Names of the application configuration sections and keys; each value is the name used in
    /// the config file.
    /// </summary>
    public static class Constants
    {
        public static class SectionNames
        {
            public const string HostConfiguration = "HostConfiguration";
            public const string SupportedSignFormatsConfiguration = "SupportedSignFormatsConfiguration";
        }

        public static class KeyNames
        {
            public const string SignPolicyOid = "SignPolicyOid";
            public const string Issuers = "Issuers";
            public const string ExtensionOid = "ExtensionOid";
        }
    }
}
