using System;
using System.IO;
using Example;
using UnityEngine;

string configFolder = Path.Combine(AppContext.BaseDirectory, "config");
Scene.LoadPlugin(configFolder);
Scene.BuildWorld();
Player player = Scene.SpawnPlayer(Vector3.zero);
Character greyling = Scene.SpawnEnemy("Greyling", new Vector3(0f, 0f, 8f), -Vector3.forward);
Scene.Step(0.5f);
Console.WriteLine("Config file: " + Path.Combine(configFolder, "Zenverel.EnhancedVanillaWeapons.cfg"));

Console.WriteLine("> enhancedvanillaweapons");
foreach (string line in Scene.Type("enhancedvanillaweapons"))
{
    Console.WriteLine(line);
}
