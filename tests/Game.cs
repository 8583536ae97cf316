using System;
using System.IO;
using System.Runtime.CompilerServices;
using EnhancedVanillaWeapons;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plug-in keeps static state and patches once per process, so one world is loaded for the
    /// whole run, with a config file edited before the load; each test plays in its own arena, far
    /// from the others.
    /// </summary>
    public static class Game
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "evw-tests-" + Environment.ProcessId);
        public static readonly string ConfigFile = Path.Combine(ConfigFolder, "Zenverel.EnhancedVanillaWeapons.cfg");
        public static readonly string LoadLog;
        public static readonly Player Player;
        private static int s_arenas;

        /// <summary>Loads the world before any test touches the plug-in's settings.</summary>
        [ModuleInitializer]
        internal static void Load() => RuntimeHelpers.RunClassConstructor(typeof(Game).TypeHandle);

        static Game()
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigFile,
                "[Skoll and Hati]\nShadowStrikeEitrCost = 30\nShadowStrikeRangeMeters = 99\n\n[Mistwalker]\nMistwalkersVeilEnabled = false\n");
            LoadLog = Logged(() => Scene.LoadPlugin(ConfigFolder));
            Scene.BuildWorld();
            Player = Scene.SpawnPlayer(Vector3.zero);
        }

        /// <summary>Rests the player at a fresh spot 100 m from the last, facing +z with the weapon
        /// in hand and full stamina and eitr, once the cooldowns of earlier tests have passed.</summary>
        public static Vector3 Arena(string weapon)
        {
            Scene.StepUntilAttackEnds(Player);
            Scene.Step(4f);
            Vector3 at = new Vector3(100f * ++s_arenas, 0f, 0f);
            Scene.Place(Player, at, Vector3.forward);
            Player.m_stamina = Player.m_maxStamina;
            Player.m_eitr = Player.m_maxEitr;
            Scene.Equip(Player, weapon);
            Scene.Step(0.1f);
            return at;
        }

        public static Character Enemy(Vector3 at) => Scene.SpawnEnemy("Enemy", at, -Vector3.forward);

        /// <summary>Presses an attack and steps until it has ended; false when it did not start.</summary>
        public static bool Attack(bool secondary)
        {
            bool started = Player.StartAttack(null, secondary);
            Scene.StepUntilAttackEnds(Player);
            return started;
        }

        /// <summary>What the plug-in logs while the action runs.</summary>
        public static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public static string Tooltip(string prefab) =>
            ItemDrop.ItemData.GetTooltip(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData, 1, false, 0f, -1, false);

        public static string Status(int line) => Scene.Type("enhancedvanillaweapons")[line];
    }
}
