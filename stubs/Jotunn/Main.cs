// Stand-in for Jotunn's plug-in class (Jotunn.Main), its GUID and the library's attribute types.
using System;

namespace Jotunn
{
    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = enforcement;
            EnforceSameVersion = versionStrictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Display hints for a config entry, passed as a ConfigDescription tag.</summary>
    public partial class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}
