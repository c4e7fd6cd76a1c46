// Stand-in for Jotunn (Jotunn, Jotunn.Utils, Jotunn.Managers and the global
// ConfigurationManagerAttributes), not Jotunn itself: the attributes the plugin carries and the
// synchronization manager's admin flag, which the host sets (on a client: whether the server lists
// this player as admin).
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public bool PlayerIsAdmin { get; set; }
    }
}

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? Browsable;
}
