using System;
using System.IO;
using EnhancedVanillaWeapons;
using Example;
using UnityEngine;

string configFolder = Path.Combine(AppContext.BaseDirectory, "config");
// Loaded before BuildWorld and every spawn, as the loader does, so the plug-in exists before any
// character wakes.
Scene.LoadPlugin(configFolder);
Scene.BuildWorld();
Player player = Scene.SpawnPlayer(Vector3.zero);
Character greyling = Scene.SpawnEnemy("Greyling", new Vector3(0f, 0f, 8f), -Vector3.forward);
// Half a second is about 25 frames of 0.02 seconds, run before anything is read.
Scene.Step(0.5f);
Console.WriteLine("Config file: " + Path.Combine(configFolder, "Zenverel.EnhancedVanillaWeapons.cfg"));

PrintStatus();

// Shadow Strike: the knife's secondary attack on an enemy eight metres ahead.
Console.WriteLine();
Console.WriteLine("== Shadow Strike ==");
Scene.Equip(player, "KnifeSkollAndHati");
Scene.Step(0.1f);
Console.WriteLine($"Player at {player.transform.position}, {greyling.m_name} at {greyling.transform.position} with {greyling.GetHealth():0} health, eitr {player.m_eitr:0}");
// Prints false if the player is already attacking, dead, unarmed or short of the 30 stamina a
// secondary costs.
Console.WriteLine("Secondary attack started: " + player.StartAttack(null, true));
// Steps at most 500 frames, which is 10 seconds; an unchanged swing lasts 1 second of animation
// time, 50 frames at speed 1.
Scene.StepUntilAttackEnds(player);
Console.WriteLine($"Player at {player.transform.position}, {greyling.m_name} has {greyling.GetHealth():0} health, eitr {player.m_eitr:0}");
PrintStatus();

// Jotun Bane: three primary hits on one enemy with a second one standing near, then the rupture.
Console.WriteLine();
Console.WriteLine("== Jotun Bane ==");
// Twenty metres from the first scene, so the Greyling is far outside the 2 m swing reach.
Scene.Place(player, new Vector3(20f, 0f, 0f), Vector3.forward);
Character neck = Scene.SpawnEnemy("Neck", new Vector3(20f, 0f, 1.5f), -Vector3.forward);
// The boar's centre is about 4.24 m from the player's (3 across, 3 ahead), 3.84 m after its 0.4 m
// radius, so no swing reaches it.
Character boar = Scene.SpawnEnemy("Boar", new Vector3(23f, 0f, 3f), -Vector3.forward);
Scene.Equip(player, "AxeJotunBane");
// Five seconds at 20 stamina per second refills the bar to its 100 cap before the swings.
Scene.Step(5f);
void PrintBane(string what) =>
    Console.WriteLine($"{what}: {neck.m_name} {JotunBane.GetStacks(neck)} stacks, {neck.GetHealth():0} health; " +
        $"{boar.m_name} {JotunBane.GetStacks(boar)} stacks, {boar.GetHealth():0} health");
for (int hit = 1; hit <= 3; hit++)
{
    player.StartAttack(null, false);
    Scene.StepUntilAttackEnds(player);
    PrintBane("After hit " + hit);
}
player.StartAttack(null, true);
Scene.StepUntilAttackEnds(player);
Scene.Step(0.1f);
PrintBane("After the rupture");
PrintStatus();

// Mistwalker's Veil: a landed secondary hit veils the player, a veiled swing leaves a ghost that bursts.
Console.WriteLine();
Console.WriteLine("== Mistwalker's Veil ==");
Scene.Place(player, new Vector3(40f, 0f, 0f), Vector3.forward);
Character skeleton = Scene.SpawnEnemy("Skeleton", new Vector3(40f, 0f, 1.5f), -Vector3.forward);
// The draugr is about 1.86 m away after its radius, inside the 2 m reach, but about 77 degrees off
// the player's facing, outside the 60-degree front cone, so swings miss it.
Character draugr = Scene.SpawnEnemy("Draugr", new Vector3(42.2f, 0f, 0.5f), -Vector3.forward);
Scene.Equip(player, "SwordMistwalker");
Scene.Step(5f);
void PrintVeil(string what) =>
    Console.WriteLine($"{what}: Veil {MistwalkerVeil.GetState()}; {skeleton.m_name} {skeleton.GetHealth():0} health, " +
        $"{draugr.m_name} {draugr.GetHealth():0} health");
PrintVeil("Before");
player.StartAttack(null, true);
Scene.StepUntilAttackEnds(player);
PrintVeil("After the secondary hit");
Console.WriteLine($"Stamina {player.m_stamina:0}; veiled swing started: {player.StartAttack(null, false)}");
Scene.Step(0.1f);
// The swing sets the animator speed to 1 on its first frame and runs its clock at that speed, so
// any other value was set by the plug-in and changes the swing's length.
Console.WriteLine($"Animator speed during the veiled swing: {player.GetVisual().GetComponent<Animator>().speed:0.00}");
Scene.StepUntilAttackEnds(player);
PrintVeil("After the veiled swing");
// The waits come from the plug-in's config entries, so edited values change the timing.
Scene.Step(Plugin.VeilBurstDelaySeconds.Value);
PrintVeil("After the burst delay");
Scene.Step(Plugin.VeilDurationSeconds.Value);
PrintVeil("After the veil");
PrintStatus();

// What the status command answers, as typed into the game's console.
static void PrintStatus()
{
    Console.WriteLine("> enhancedvanillaweapons");
    foreach (string line in Scene.Type("enhancedvanillaweapons"))
    {
        Console.WriteLine(line);
    }
}
