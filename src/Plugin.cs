/*
 * BepInEx plugin, built on Jotunn, that binds the mod's settings, registers a console command,
 * applies the assembly's Harmony patches and drives per-frame updates. Awake binds the entries for
 * three weapon sections plus a Debug section into static ConfigEntry fields. Other classes read
 * these fields directly, so every reader sees the current Value. Every non-Debug entry goes
 * through Synced, which flags it admin-only for Jotunn and tags its description. Unity's Update
 * then forwards each frame to six static Update methods, ModSounds' fades among them.
 * StatusCommand prints the same settings through GetSettingsSummary and GetSettingsSource, plus
 * counters held by the feature classes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace EnhancedVanillaWeapons
{
    /// <summary>
    /// Jotunn's attributes require the mod on every peer, with versions matching at minor level,
    /// and set admin-only config strictness to Always.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Zenverel.EnhancedVanillaWeapons";
        public const string PluginName = "EnhancedVanillaWeapons";
        /// <summary>
        /// Printed by StatusCommand as the first line of its output.
        /// </summary>
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Section names group the entries in the config file; they are reused across several Bind
        /// calls, so they are kept as constants.
        /// </summary>
        private const string SkollAndHatiSection = "Skoll and Hati";
        private const string JotunBaneSection = "Jotun Bane";
        private const string MistwalkerSection = "Mistwalker";

        /// <summary>
        /// Assigned first in Awake from BepInEx's Logger; ModSounds and Awake write through it, so
        /// it is null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so any class can read .Value, which tracks the current value of the entry.
        /// </summary>
        internal static ConfigEntry<bool> StrikeEnabled;
        internal static ConfigEntry<int> StrikeEitrCost;
        internal static ConfigEntry<int> StrikeStaminaCost;
        internal static ConfigEntry<float> StrikeBackstabMultiplier;
        internal static ConfigEntry<float> StrikeCooldownSeconds;
        internal static ConfigEntry<int> StrikeRangeMeters;

        internal static ConfigEntry<bool> BaneEnabled;
        internal static ConfigEntry<int> BaneBluntPerStack;
        internal static ConfigEntry<float> BanePoisonMultiplier;
        internal static ConfigEntry<float> BaneCloudRadius;
        internal static ConfigEntry<float> BaneCloudRadiusPerExtra;
        internal static ConfigEntry<int> BaneExtraPoison;
        internal static ConfigEntry<int> BaneExtraDotPercent;
        internal static ConfigEntry<int> BaneRuptureGrowthPercent;

        internal static ConfigEntry<bool> VeilEnabled;
        internal static ConfigEntry<float> VeilDurationSeconds;
        internal static ConfigEntry<float> VeilCooldownSeconds;
        internal static ConfigEntry<int> VeilAttackSpeedPercent;
        internal static ConfigEntry<int> VeilMoveSpeedPercent;
        internal static ConfigEntry<int> VeilBurstFrostPercent;
        internal static ConfigEntry<int> VeilBurstBluntPercent;
        internal static ConfigEntry<float> VeilBurstRadius;
        internal static ConfigEntry<float> VeilBurstDelaySeconds;

        /// <summary>
        /// Debug switches are bound without Synced, so they are not admin-only and each machine
        /// keeps its own.
        /// </summary>
        internal static ConfigEntry<bool> LogStrikes;
        internal static ConfigEntry<bool> LogBane;
        internal static ConfigEntry<bool> LogVeil;

        /// <summary>
        /// Only appended to description text to tell players which entries follow the server.
        /// </summary>
        private const string SyncedTag = "[Synced with Server]";
        private const string NotSyncedTag = "[Not synced with Server]";

        /// <summary>
        /// Binds every entry before PatchAll and before registering the command, so the static
        /// entries exist by the time patched game code or the console reads them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            StrikeEnabled = Config.Bind(SkollAndHatiSection, "ShadowStrikeEnabled", true,
                Synced("The secondary attack turns you to smoke that quickly glides behind the enemy and stabs its back.", null, 6));
            StrikeEitrCost = Config.Bind(SkollAndHatiSection, "ShadowStrikeEitrCost", 25,
                Synced("Shadow Strike eitr cost. If you have less eitr than this, the secondary attack stays as the vanilla leap.", new AcceptableValueRange<int>(0, 100), 5));
            StrikeStaminaCost = Config.Bind(SkollAndHatiSection, "ShadowStrikeStaminaCost", 20,
                Synced("Shadow Strike stamina cost (lowered by knife skill like any attack).", new AcceptableValueRange<int>(0, 100), 4));
            StrikeBackstabMultiplier = Config.Bind(SkollAndHatiSection, "ShadowStrikeBackstabMultiplier", 3f,
                Synced("Damage multiplier when a Shadow Strike lands as a sneak attack.", new AcceptableValueRange<float>(1f, 10f), 3));
            StrikeCooldownSeconds = Config.Bind(SkollAndHatiSection, "ShadowStrikeCooldownSeconds", 3f,
                Synced("Shadow Strike cooldown (seconds).", new AcceptableValueRange<float>(0f, 15f), 2));
            StrikeRangeMeters = Config.Bind(SkollAndHatiSection, "ShadowStrikeRangeMeters", 20,
                Synced("Shadow Strike range (meters).", new AcceptableValueRange<int>(4, 30), 1));

            BaneEnabled = Config.Bind(JotunBaneSection, "PoisonStacksEnabled", true,
                Synced("Every hit adds a rot stack (up to 15), making the poison stronger, and keeps the stacks going for 8 more seconds.\n\nThe secondary attack ruptures the stacks, dealing all remaining poison at once plus extra poison & blunt damage per stack. A rupture of 3 or more releases a rot cloud that spreads stacks to nearby enemies.", null, 8));
            BanePoisonMultiplier = Config.Bind(JotunBaneSection, "RupturePoisonMultiplier", 1.5f,
                Synced("How much harder the remaining poison hits when ruptured.", new AcceptableValueRange<float>(1f, 3f), 7));
            BaneBluntPerStack = Config.Bind(JotunBaneSection, "RuptureBluntPerStack", 20,
                Synced("Blunt damage a rupture deals per stack. Lands even on poison-immune enemies.", new AcceptableValueRange<int>(0, 100), 6));
            BaneExtraPoison = Config.Bind(JotunBaneSection, "RupturePoisonPerStack", 20,
                Synced("Extra poison damage a rupture deals per stack, on top of the stacked poison.", new AcceptableValueRange<int>(0, 100), 5));
            BaneRuptureGrowthPercent = Config.Bind(JotunBaneSection, "PercentRuptureDamageIncreasePerExtraStack", 2,
                Synced("How much bigger each stack past 3 makes the rupture's per-stack blunt and poison.", new AcceptableValueRange<int>(0, 20), 4));
            BaneExtraDotPercent = Config.Bind(JotunBaneSection, "PercentPoisonPerSecondIncreasePerExtraStack", 5,
                Synced("How much stronger the poison gets with each stack past 3.", new AcceptableValueRange<int>(0, 20), 2));
            BaneCloudRadius = Config.Bind(JotunBaneSection, "RotCloudRadiusMeters", 7.5f,
                Synced("Rot cloud radius at 3 stacks (meters).", new AcceptableValueRange<float>(1f, 20f), 1));
            BaneCloudRadiusPerExtra = Config.Bind(JotunBaneSection, "RotCloudRadiusMetersPerExtraStack", 1.5f,
                Synced("How much the rot cloud's radius grows per stack past 3 (meters).", new AcceptableValueRange<float>(0f, 3f), 0));

            VeilEnabled = Config.Bind(MistwalkerSection, "MistwalkersVeilEnabled", true,
                Synced("Landing the secondary attack veils you in mist: you attack and move faster, and every hit leaves a ghost that bursts in frost.", null, 6));
            VeilDurationSeconds = Config.Bind(MistwalkerSection, "VeilDurationSeconds", 20f,
                Synced("How long the Veil lasts (seconds).", new AcceptableValueRange<float>(1f, 60f), 5));
            VeilCooldownSeconds = Config.Bind(MistwalkerSection, "VeilCooldownSeconds", 20f,
                Synced("Time after a Veil ends until the next can start (seconds).", new AcceptableValueRange<float>(0f, 120f), 4));
            VeilAttackSpeedPercent = Config.Bind(MistwalkerSection, "PercentAttackSpeedIncrease", 10,
                Synced("How much faster Mistwalker attacks while veiled.", new AcceptableValueRange<int>(0, 50), 3));
            VeilMoveSpeedPercent = Config.Bind(MistwalkerSection, "PercentMovementSpeedIncrease", 5,
                Synced("How much faster you move while veiled.", new AcceptableValueRange<int>(0, 50), 2));
            VeilBurstFrostPercent = Config.Bind(MistwalkerSection, "PercentGhostBurstFrostDamage", 30,
                Synced("A ghost burst's frost damage, as a percent of the hit that left the ghost.", new AcceptableValueRange<int>(0, 100), 1));
            VeilBurstBluntPercent = Config.Bind(MistwalkerSection, "PercentGhostBurstBluntDamage", 10,
                Synced("A ghost burst's blunt damage, as a percent of the hit that left the ghost.", new AcceptableValueRange<int>(0, 100), 0));
            VeilBurstRadius = Config.Bind(MistwalkerSection, "GhostBurstRadiusMeters", 3f,
                Synced("How far a ghost burst reaches (meters).", new AcceptableValueRange<float>(0.5f, 8f), -1));
            // Order keeps decreasing past zero so the last two entries still sort after the others
            // in this section.
            VeilBurstDelaySeconds = Config.Bind(MistwalkerSection, "GhostBurstDelaySeconds", 1.5f,
                Synced("How long a ghost stands before it bursts (seconds).", new AcceptableValueRange<float>(0.2f, 5f), -2));

            // Plain string description with the not-synced tag, since these entries bypass Synced.
            LogStrikes = Config.Bind("Debug", "LogStrikes", false,
                "Log each Shadow Strike. Should be disabled, unless you are testing something? : D " + NotSyncedTag);
            LogBane = Config.Bind("Debug", "LogJotunBane", false,
                "Log Jotun Bane stacks and ruptures (on the machine that controls the enemy). Should be disabled, unless you are testing something? : D " + NotSyncedTag);
            LogVeil = Config.Bind("Debug", "LogMistwalkersVeil", false,
                "Log each Mistwalker's Veil and ghost burst. Should be disabled, unless you are testing something? : D " + NotSyncedTag);

            // Registered with Jotunn's CommandManager so the command works from the game console.
            CommandManager.Instance.AddConsoleCommand(new StatusCommand());
            // Patches every Harmony-annotated class in this assembly, using the plugin GUID as the
            // Harmony id.
            new Harmony(PluginGuid).PatchAll();
            // The startup log line holds the same summary that the console command prints.
            Log.LogInfo("Ready: " + GetSettingsSummary());
        }

        // Settings as a one-line summary.
        internal static string GetSettingsSummary()
        {
            // Values are read fresh on each call, so the summary shows what is currently in the
            // entries. The "0.#" format drops a trailing zero: 3 prints as "3" and 1.5 as "1.5";
            // the rupture multiplier uses "0.##" so 1.25 keeps both digits.
            string shadowStrike = StrikeEnabled.Value
                ? $"Shadow Strike on, {StrikeEitrCost.Value} eitr, {StrikeStaminaCost.Value} stamina, {StrikeBackstabMultiplier.Value:0.#}x backstab, " +
                  $"{StrikeCooldownSeconds.Value:0.#} s cooldown, {StrikeRangeMeters.Value} m range"
                : "Shadow Strike off (vanilla leap)";
            // A disabled feature collapses to a short "off" phrase instead of listing its numbers.
            string bane = BaneEnabled.Value
                ? $"Jotun Bane stacks on, {BanePoisonMultiplier.Value:0.##}x rupture poison, {BaneBluntPerStack.Value} blunt and " +
                  $"{BaneExtraPoison.Value} poison per stack, +{BaneRuptureGrowthPercent.Value}% rupture and " +
                  $"+{BaneExtraDotPercent.Value}% poison per second per extra stack, " +
                  $"{BaneCloudRadius.Value:0.#} m rot cloud (+{BaneCloudRadiusPerExtra.Value:0.#} m per extra stack)"
                : "Jotun Bane stacks off";
            string veil = VeilEnabled.Value
                ? $"Mistwalker's Veil on, {VeilDurationSeconds.Value:0.#} s, {VeilCooldownSeconds.Value:0.#} s cooldown, " +
                  $"+{VeilAttackSpeedPercent.Value}% attack speed, +{VeilMoveSpeedPercent.Value}% movement speed, " +
                  $"ghost bursts {VeilBurstFrostPercent.Value}% frost + {VeilBurstBluntPercent.Value}% blunt, " +
                  $"{VeilBurstRadius.Value:0.#} m after {VeilBurstDelaySeconds.Value:0.#} s"
                : "Mistwalker's Veil off";
            // The three feature parts are joined with "; " into one line.
            return shadowStrike + "; " + bane + "; " + veil;
        }

        // "synced from host" versus "this machine": who the values actually came from.
        internal static string GetSettingsSource()
        {
            // With no ZNet instance there is no session at all, so the values can only be this
            // machine's own config.
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return "local config";
            }
            // A server is the host or a solo game; any other peer is labeled as taking its values
            // from the host.
            return net.IsServer() ? "this machine (host/solo)" : "synced from host";
        }

        /// <summary>
        /// Called by Unity each frame; forwards to the static Update of each system in a fixed
        /// order. ModSounds.Update is what advances and finishes queued fades.
        /// </summary>
        private void Update()
        {
            Glide.Update();
            Ghosts.Update();
            TunnelVision.Update();
            ModSounds.Update();
            JotunBane.Update();
            MistwalkerVeil.Update();
        }

        /// <summary>
        /// Wraps a description for a synced entry: marks it admin-only for Jotunn, sets its sort
        /// Order, shows ranges as plain numbers rather than percents, and appends the synced tag.
        /// </summary>
        private static ConfigDescription Synced(string description, AcceptableValueBase range, int order)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = true,
                Order = order,
                ShowRangeAsPercent = false,
            };
            return new ConfigDescription(description + " " + SyncedTag, range, attributes);
        }
    }

    // Diagnostics: type "enhancedvanillaweapons" in the console for what the mod is actually doing
    // (synced settings, and this session's activity counts). Works anywhere, no cheats needed.
    internal class StatusCommand : ConsoleCommand
    {
        /// <summary>
        /// Lower-case command name, typed as-is in the console.
        /// </summary>
        public override string Name => "enhancedvanillaweapons";
        public override string Help => "Show EnhancedVanillaWeapons settings in effect and this session's Shadow Strike, Jotun Bane and Mistwalker counts";

        /// <summary>
        /// A null terminal returns with no output. Otherwise it prints five lines: version,
        /// settings with their source, and counts from ShadowStrike, JotunBane and MistwalkerVeil.
        /// The Veil line also shows its current state.
        /// </summary>
        public override void Run(string[] args, Terminal context)
        {
            if (context == null)
            {
                return;
            }
            context.AddString("EnhancedVanillaWeapons " + Plugin.PluginVersion);
            context.AddString("Settings (" + Plugin.GetSettingsSource() + "): " + Plugin.GetSettingsSummary());
            // Hits and misses are listed inside the total count; fizzles are a separate count
            // after it.
            context.AddString(string.Format("This session: {0} Shadow Strikes ({1} hit, {2} missed), {3} fizzles",
                ShadowStrike.Strikes, ShadowStrike.Hits, ShadowStrike.Misses, ShadowStrike.Fizzles));
            context.AddString(string.Format("This session: {0} Jotun Bane ruptures ({1} at 3+ stacks, biggest {2})",
                JotunBane.Ruptures, JotunBane.FullRuptures, JotunBane.BiggestRupture));
            context.AddString(string.Format("This session: {0} Mistwalker's Veils, {1} ghost bursts; Veil now: {2}",
                MistwalkerVeil.Veils, MistwalkerVeil.Bursts, MistwalkerVeil.GetState()));
        }
    }
}
