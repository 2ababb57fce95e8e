// The start: plays the host's part. It points BepInEx's paths at a game folder, loads the plug-in
// through the stand-in Chainloader (so its Awake runs), builds the stand-in world, runs ObjectDB.Awake
// and the local player's season update, runs a few frames and ends the run, printing the log.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

string gameFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
Paths.GameRootPath = gameFolder;
Console.WriteLine("Game folder: " + gameFolder);

Chainloader.LoadPlugins(typeof(SmithAndSaga.SnS).Assembly);
World world = World.Load();
world.Db.gameObject.SetActive(true);
world.Player.UpdateCurrentSeason();
for (int i = 0; i < 3; i++) Chainloader.Frame();
Chainloader.Quit();
