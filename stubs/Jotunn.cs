/*
 * Stand-in for the Jotunn modding library, which is not served: its main plugin, which the
 * chainloader loads like any other so that a hard dependency on it is met, the network
 * compatibility attribute and the configuration-manager attributes.
 */
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

/// <summary>
/// Tags a setting for the configuration manager; IsAdminOnly marks one that only an admin may change.
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
