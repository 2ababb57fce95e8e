/*
 * Checks startup: no fixed settings, every patch applied without failure, the world database is
 * ObjectDB.instance, and a SwordWood recipe exists with edits applied.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace SmithAndSaga.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderStartAppliesEveryPatchAndAwakeRunsTheDatabasePass()
        {
            string log = Host.StartLog;
            // Counting the attributed types keeps the expected total in step as patch classes are
            // added.
            int patchClasses = typeof(SnS).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
            Assert.Contains("Fixed settings applied: 0", log);
            // Every attribute patch class plus the Inventory.Changed patch.
            Assert.Contains("Patches: " + (patchClasses + 1) + " ok, 0 failed.", log);
            Assert.Same(Host.World.Db, ObjectDB.instance);
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item == Host.World.Drop("SwordWood"));
            Assert.Contains("Applied edits to ", log);
        }
    }
}
