// Stand-in for the modding library (Jotunn and its sub-namespaces): the network and sync
// attributes, recorded only since there is no server here, the settings-menu attributes, and the
// console command manager, which makes a command runnable from the game's console.
using System;
using Jotunn.Entities;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "Jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceSameVersion = strictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) => EnforceAdminOnly = enforceAdminOnly;

        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Hints for a settings menu, carried in a config entry's tags.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int? Order;
        public bool? ShowRangeAsPercent;
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        public abstract void Run(string[] args, Terminal context);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) => Terminal.s_commands[cmd.Name] = cmd.Run;
    }
}
