/*
 * Drives the skill panel, its weapon-type window and the widened skills dialog through the same
 * calls a player would trigger. Open shows the inventory, opens the skills dialog and clicks a row
 * by index. Draw runs one frame and returns the lines the IMGUI stub drew. A press or slide queued
 * before a Draw is consumed during that frame, so the result can usually be read on the following
 * Draw. Each test closes the GUI in a finally block and restores any override, speed entry or
 * motion file it changed.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SmithAndSaga.Tests
{
    /// <summary>
    /// The panel under the skills dialog, its weapon-type window and the widened dialog, driven as
    /// a player would: the inventory shown, the dialog opened, a row clicked, IMGUI presses and
    /// slides taken by the next frame's OnGUI pass.
    /// </summary>
    public class SkillPanelTests
    {
        static SkillsDialog Dialog => Host.World.Gui.m_skillsDialog;

        /// <summary>Runs one frame and returns what its OnGUI pass drew.</summary>
        static string Draw()
        {
            // Each frame consumes queued presses and slides in its OnGUI pass, and the drawn lines
            // are collected from GUILayout.Screen.
            Chainloader.Frame();
            return string.Join("\n", GUILayout.Screen);
        }

        /// <summary>Shows the inventory and the skills dialog and clicks the skill's row.</summary>
        static void Open(Skills.SkillType skill)
        {
            Host.World.Gui.Show();
            Host.World.Gui.OnOpenSkills();
            Click(skill);
        }

        static void Click(Skills.SkillType skill)
        {
            // The row index comes from the player's skill list. This relies on the dialog's
            // elements being in that same order.
            int i = Host.Player.GetSkills().GetSkillList().FindIndex(s => s.m_info.m_skill == skill);
            Host.Field<List<GameObject>>(Dialog, "m_elements")[i].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        static void Close()
        {
            // Hiding the inventory and closing the dialog are both needed, because either one
            // alone leaves the other shown.
            Host.World.Gui.Hide();
            Dialog.OnClose();
        }

        [Fact]
        public void PanelShowsOnlyWhileTheSkillsDialogIsShownAndDecideOpensTheWeaponWindowOrTheMessage()
        {
            try
            {
                Host.World.Gui.Show();
                // With only the inventory shown, the panel draws nothing.
                Assert.DoesNotContain("== スキル ==", Draw());
                Open(Skills.SkillType.Run);
                Assert.Contains("選択中のスキル: 走行", Draw());
                GUILayout.Press("決定");
                // This Draw consumes the press, and the next one shows the result.
                Draw();
                // A skill with no weapon type shows a message instead of opening the window.
                Assert.Contains("「走行」には対応する武器種がありません。", Draw());
                Click(Skills.SkillType.Clubs);
                GUILayout.Press("決定");
                Draw();
                Assert.Contains("== 武器種の調整 ==\n棍棒 の調整", Draw());
                GUILayout.Press("閉じる");
                Draw();
                Assert.Contains("== スキル ==", Draw());
                Host.World.Gui.Hide();
                // Hiding the inventory hides the panel even though the dialog was never closed.
                Assert.DoesNotContain("スキル", Draw());
                Host.World.Gui.Show();
                Dialog.OnClose();
                // Closing the dialog while the inventory stays shown hides the panel as well.
                Assert.DoesNotContain("スキル", Draw());
            }
            finally { Close(); }
        }

        [Fact]
        public void MotionRowsSetAndResetTheGroupsAttackMultiplierAndMotionCfgIsReadInPlaceOfTheBakedLines()
        {
            var motion = Traverse.Create(typeof(Motion));
            // The private overrides dictionary and motion.cfg are both saved, so the finally can
            // put back what other tests and the player had.
            var overrides = motion.Field("overrides").GetValue<Dictionary<string, float>>();
            var saved = new Dictionary<string, float>(overrides);
            string file = Path.Combine(SnS.DataFolder, "motion.cfg");
            string old = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                overrides["Clubs.secondary.force"] = 2.33f;   // off the 0.05 step: a plain redraw keeps it
                Open(Skills.SkillType.Clubs);
                GUILayout.Press("決定");
                Draw();
                Draw();
                // Drawing the slider must not snap an existing value onto its step.
                Assert.Equal(2.33f, overrides["Clubs.secondary.force"]);
                // Clubs.primary.finisher is a baked override (2.5); reset, the attack's own 2 is back.
                GUILayout.Press("戻す", "片手 コンボ最後の一撃 倍率");
                GUILayout.Slide("片手 副次攻撃 ダメージ倍率", 4.5f);
                Draw();
                Assert.Equal(4.5f, Host.Shared("Club").m_secondaryAttack.m_damageMultiplier);
                // Resetting the finisher drops the baked 2.5 override, and the club's own 2 comes
                // back.
                Assert.Equal(2f, Host.Shared("Club").m_attack.m_lastChainDamageMultiplier);
                // An asterisk marks a row whose value differs from its baseline.
                Assert.Contains("片手 副次攻撃 ダメージ倍率 *", Draw());

                // Advancing two seconds passes the save throttle, so the file now holds the
                // change.
                Chainloader.Frame(2f);   // past the once-a-second save
                string[] lines = File.ReadAllLines(file);
                Assert.Contains("Clubs.secondary.damage = 4.5", lines);
                // A reset row is left out of the file rather than written with its baseline.
                Assert.DoesNotContain(lines, l => l.StartsWith("Clubs.primary.finisher"));
                overrides.Clear();
                // Reloading from the file alone must rebuild the override, so the file takes the
                // place of the baked lines.
                Motion.Load();
                Assert.Equal(4.5f, overrides["Clubs.secondary.damage"]);
                Assert.False(overrides.ContainsKey("Clubs.primary.finisher"));
            }
            finally
            {
                Close();
                overrides.Clear();
                foreach (var kv in saved) overrides[kv.Key] = kv.Value;
                // After restoring, ApplyCached pushes the old overrides back onto the items.
                // Clearing dirty stops a later frame from saving the test state over the restored
                // file.
                motion.Method("ApplyCached").GetValue();
                motion.Field("dirty").SetValue(false);
                if (old == null) File.Delete(file);
                else File.WriteAllText(file, old);
            }
        }

        [Fact]
        public void SpeedRowsMoveTheSkillsSpeedEntriesWithTwoHandedRowsOnlyForSplitSkills()
        {
            var polearm = SnS.AnimSpeed[Skills.SkillType.Polearms];
            var sword2H = SnS.AnimSpeedSecondary2H[Skills.SkillType.Swords];
            // The one-handed secondary for swords is saved only to check that it does not move.
            float polearm0 = polearm.Value, sword2H0 = sword2H.Value, sword0 = SnS.AnimSpeedSecondary[Skills.SkillType.Swords].Value;
            try
            {
                polearm.Value = 1.33f;   // off the 0.05 step: a plain redraw keeps it
                Open(Skills.SkillType.Polearms);
                GUILayout.Press("決定");
                Draw();
                Draw();
                Assert.Equal(1.33f, polearm.Value);
                GUILayout.Slide("通常攻撃", 1.5f);
                // Polearms has no two-handed rows, and the slide sets its base speed entry
                // directly.
                Assert.DoesNotContain("両手", Draw());
                Assert.Equal(1.5f, polearm.Value);

                GUILayout.Press("閉じる");
                Draw();
                Click(Skills.SkillType.Swords);
                GUILayout.Press("決定");
                Draw();
                GUILayout.Slide("両手 副次攻撃", 2f);
                Draw();
                // The two-handed slider for swords changes only the two-handed entry, and the
                // one-handed secondary stays as it was.
                Assert.Equal(2f, sword2H.Value);
                Assert.Equal(sword0, SnS.AnimSpeedSecondary[Skills.SkillType.Swords].Value);
            }
            finally
            {
                Close();
                polearm.Value = polearm0;
                sword2H.Value = sword2H0;
            }
        }

        static Vector3[] Corners(Transform t)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
            // gives the left x and index 2 the right x.
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return c;
        }

        [Fact]
        public void SetupWidensTheDialogAndPutsPlusMinusInsideTheListBesideEachRow()
        {
            try
            {
                Host.World.Gui.Show();
                Host.World.Gui.OnOpenSkills();
                Vector3[] view = Corners(Dialog.transform.Find("SkillsFrame/ScrollView/Viewport"));
                foreach (GameObject row in Host.Field<List<GameObject>>(Dialog, "m_elements"))
                {
                    Vector3[] r = Corners(row.transform), minus = Corners(row.transform.Find("SmithAndSaga_Minus")), plus = Corners(row.transform.Find("SmithAndSaga_Plus"));
                    // Left to right: viewport edge, pad, the row at its old width, -, +, viewport edge.
                    Assert.True(view[0].x < r[0].x && r[2].x <= minus[0].x + 0.01f && minus[2].x < plus[0].x && plus[2].x < view[2].x,
                        row.name + ": row " + r[0].x + ".." + r[2].x + ", - " + minus[0].x + ", + " + plus[2].x + ", list " + view[0].x + ".." + view[2].x);
                }
            }
            finally { Close(); }
        }
    }
}
