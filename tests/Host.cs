using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

// The plug-in's state is static: it is loaded once per run, and tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmithAndSaga.Tests
{
    /// <summary>
    /// Starts the plug-in once, as the example's host does: a fresh game folder, the Chainloader,
    /// the stand-in world, ObjectDB.Awake and the player's season update. Everything printed during
    /// the run is kept in Log.
    /// </summary>
    internal static class Host
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly string StartLog;
        internal static readonly World World;

        static Host()
        {
            Console.SetOut(Log);
            Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "sns-tests-" + Guid.NewGuid().ToString("N"));
            Chainloader.LoadPlugins(typeof(SnS).Assembly);
            World = World.Load();
            World.Db.gameObject.SetActive(true);
            World.Player.UpdateCurrentSeason();
            StartLog = Log.ToString();
        }

        internal static Player Player => World.Player;
        internal static ItemDrop.ItemData.SharedData Shared(string prefab) => World.Drop(prefab).m_itemData.m_shared;

        /// <summary>Reads a private field of a game object.</summary>
        internal static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();

        /// <summary>Calls a private method of a game object.</summary>
        internal static object Call(object o, string name, params object[] args) => Traverse.Create(o).Method(name, args).GetValue();
    }
}
