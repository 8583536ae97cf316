using System.Collections.Generic;
using System.Linq;
using BepInEx;
using EnhancedVanillaWeapons;
using UnityEngine;

namespace Example
{
    /// <summary>The host's part: a small world built through the stand-ins, the plug-in loaded as
    /// the mod loader loads it, frames stepped and commands typed into the console.</summary>
    public static class Scene
    {
        public const float FrameSeconds = 0.02f;

        public static Terminal Console { get; private set; }

        /// <summary>The loader creates the plug-in on its own game object before the world loads.</summary>
        public static void LoadPlugin(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static void BuildWorld()
        {
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            game.AddComponent<ZNetScene>();
            game.AddComponent<ObjectDB>();
            Console = game.AddComponent<Terminal>();
            GameObject ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(5000f, 1f, 5000f);
            box.center = Vector3.down * 0.5f;
            new GameObject("GameCamera").AddComponent<GameCamera>();
        }

        public static Player SpawnPlayer(Vector3 at)
        {
            Player player = Spawn<Player>("Player", at, Vector3.forward);
            player.m_faction = Character.Faction.Players;
            Player.m_localPlayer = player;
            return player;
        }

        public static Character SpawnEnemy(string name, Vector3 at, Vector3 facing)
        {
            Character enemy = Spawn<Character>(name, at, facing);
            enemy.m_faction = Character.Faction.ForestMonsters;
            enemy.m_health = 1000f;
            return enemy;
        }

        // In the order a prefab's components wake: the view before the character, the animator
        // before its sync, the character before its animation events.
        private static T Spawn<T>(string name, Vector3 at, Vector3 facing) where T : Character
        {
            GameObject root = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            root.AddComponent<ZNetView>();
            CapsuleCollider body = root.AddComponent<CapsuleCollider>();
            body.radius = 0.4f;
            body.height = 1.8f;
            body.center = Vector3.up * 0.9f;
            root.AddComponent<Rigidbody>().position = at;
            root.AddComponent<VisEquipment>();
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            visual.AddComponent<MeshRenderer>();
            root.AddComponent<ZSyncAnimation>();
            T character = root.AddComponent<T>();
            character.m_name = name;
            Place(character, at, facing);
            visual.AddComponent<CharacterAnimEvent>();
            return character;
        }

        /// <summary>Stands the character at a spot, body and look turned the same way.</summary>
        public static void Place(Character character, Vector3 at, Vector3 facing)
        {
            character.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing));
            character.SetLookDir(facing, 0f);
        }

        public static void Equip(Humanoid character, string prefabName) =>
            character.EquipItem(ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>().m_itemData);

        public static void Step(float seconds)
        {
            for (float left = seconds; left > 1e-4f; left -= FrameSeconds)
            {
                Engine.Step(FrameSeconds);
            }
        }

        /// <summary>Steps frames until the character's attack has ended.</summary>
        public static void StepUntilAttackEnds(Character character)
        {
            for (int frame = 0; frame < 500 && character.InAttack(); frame++)
            {
                Engine.Step(FrameSeconds);
            }
        }

        /// <summary>Types a command into the game's console and returns the lines it printed.</summary>
        public static List<string> Type(string command)
        {
            int before = Console.m_lines.Count;
            Console.TryRunCommand(command);
            return Console.m_lines.Skip(before).ToList();
        }
    }
}
