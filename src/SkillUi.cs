using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SmithAndSaga {
    // +/- buttons per skill row, the exp pool text, and widening helpers for the skills dialog.
    internal static class SkillUi {
        private static SkillsDialog dlg;
        private static TMP_Text expText;
        private static bool dumped;

        private const float Extra = 72f;
        private const float LeftPad = 8f;
        private const float Gap = 6f;
        private const float BarWidth = 104f;
        // Baseline on-screen width of a list row, so widening never makes rows overlap (see KeepRowWidth).
        private static float rowWidth = -1f;

        private static readonly Dictionary<GameObject, Row> rows = new Dictionary<GameObject, Row>();

        private class Row {
            public Button Plus, Minus;
            public Skills.Skill Skill;
        }

        // ---------------- entry: rows and skills are matched up in list order.

        public static void OnSetup(SkillsDialog d, Player p, List<GameObject> elements) {
            // Any failure is logged as a warning and not rethrown.
            try {
                if (d == null || p == null || elements == null) return;
                dlg = d;
                var skills = p.GetSkills().GetSkillList();

                // Cache the first row's width as the rows' baseline on-screen width (see KeepRowWidth).
                if (rowWidth < 0f) {
                    foreach (var go in elements) if (go != null) { rowWidth = (go.transform as RectTransform).rect.width; break; }
                }
                Widen(d);

                // Pairs rows and skills by index and stops at the shorter list.
                for (int i = 0; i < elements.Count && i < skills.Count; i++) {
                    var go = elements[i];
                    if (go == null) continue;
                    KeepRowWidth(go.transform as RectTransform);   // before adding +/-, so they aren't clipped
                    Row r;
                    // A Unity-destroyed button compares equal to null, so a row whose buttons are
                    // gone is built again.
                    if (!rows.TryGetValue(go, out r) || r.Minus == null) {
                        r = MakeRow(go);
                        rows[go] = r;
                    }
                    // Reassigned on every setup because the same row object may now show a
                    // different skill.
                    r.Skill = skills[i];
                }
                Layout(d, elements);

                EnsureExp(d);
                Refresh();
            }
            catch (Exception e) { SnS.Log.LogWarning("Skill UI: " + e); }
        }

        private static float ListWidth(SkillsDialog d) {
            return d.m_listRoot != null ? d.m_listRoot.rect.width : 0f;
        }

        // The node whose RectTransform defines the visible list width - what the list is cut off to.
        private static RectTransform ScrollNode(SkillsDialog d) {
            // Reads a non-public field by name; if it yields nothing, the list root's parent is
            // used instead.
            var sr = HarmonyLib.Traverse.Create(d).Field("skillListScrollRect").GetValue<ScrollRect>();
            if (sr != null) return sr.transform as RectTransform;
            return d.m_listRoot != null ? d.m_listRoot.parent as RectTransform : null;
        }

        // World-space X span of a rect.
        private static void XSpan(RectTransform rt, out float left, out float right) {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            left = c[0].x;
            right = c[2].x;
        }

        // ================================================================ widening

        // The dialog's frame: a child named "SkillsFrame" if present, otherwise the direct child of the
        // dialog that contains the list band.
        private static RectTransform Frame(SkillsDialog d) {
            var named = d.transform.Find("SkillsFrame") as RectTransform;
            if (named != null) return named;
            var band = ScrollNode(d);
            Transform t = band;
            while (t != null && t.parent != null && t.parent != d.transform) t = t.parent;
            return t as RectTransform;
        }

        private static void Widen(SkillsDialog d) {
            var frame = Frame(d);
            // Runs only once per frame object; the marker survives repeat calls.
            if (frame == null || frame.GetComponent<WidenedMarker>() != null) return;
            frame.gameObject.AddComponent<WidenedMarker>();
            var band = ScrollNode(d);
            Transform child = band;
            while (child != null && child.parent != null && child.parent != frame) child = child.parent;
            // Right edge out, left edge fixed.
            if (Mathf.Approximately(frame.anchorMin.x, frame.anchorMax.x)) {
                frame.sizeDelta += new Vector2(Extra, 0f);
                // sizeDelta grows around the pivot, so shifting by Extra * pivot.x keeps the left
                // edge fixed. With pivot 0.5 the shift is +36.
                frame.anchoredPosition += new Vector2(Extra * frame.pivot.x, 0f);
            } else {
                // Stretched anchors: moving only offsetMax pushes the right edge out by Extra.
                frame.offsetMax += new Vector2(Extra, 0f);
            }
            // The frame's child holding the list band grows too.
            var outer = child as RectTransform;
            if (outer != null && outer != frame) GrowRight(outer, Extra, parentGrew: true);
            Canvas.ForceUpdateCanvases();
        }

        // Grow one rect's right edge, given whether its anchoring parent already grew (then that
        // growth is in offsets and must not be added to sizeDelta again).
        private static void GrowRight(RectTransform rt, float w, bool parentGrew) {
            float inParents = parentGrew ? w : 0f;
            var min = rt.offsetMin; var max = rt.offsetMax;
            min.x -= inParents * rt.anchorMin.x;
            // Example with anchors at 0.5, w = 72 and parentGrew: min.x -= 36 and max.x += 36. The
            // parent's growth already moved both anchors 36 right, so the left edge stays put and
            // the width grows by 72. With anchors 0..1, both offsets stay unchanged.
            max.x += w - inParents * rt.anchorMax.x;
            rt.offsetMin = min;
            rt.offsetMax = max;
        }

        // A row must keep its original width.
        private static void KeepRowWidth(RectTransform rt) {
            if (rt == null || rowWidth <= 0f) return;
            float cur = rt.rect.width;
            // The 1-unit tolerance ignores layout rounding. Only a row wider than the baseline is
            // trimmed, from its right edge.
            if (cur > rowWidth + 1f) {
                var max = rt.offsetMax;
                max.x -= cur - rowWidth;
                rt.offsetMax = max;
            }
        }

        // ================================================================ layout
        // Align each row's left edge with the scroll viewport plus a pad, then place +/- at its right
        // edge. lossyScale converts local sizes to world units (what corners give).
        private static void Layout(SkillsDialog d, List<GameObject> elements) {
            var sr = HarmonyLib.Traverse.Create(d).Field("skillListScrollRect").GetValue<ScrollRect>();
            RectTransform viewport = sr != null ? (sr.viewport != null ? sr.viewport : sr.transform as RectTransform)
                                                : (d.m_listRoot != null ? d.m_listRoot.parent as RectTransform : null);
            if (viewport == null) return;
            var vc = new Vector3[4];
            viewport.GetWorldCorners(vc);
            float vLeft = vc[0].x, vRight = vc[2].x;

            foreach (var go in elements) {
                if (go == null) continue;
                var rt = go.transform as RectTransform;
                float s = rt.lossyScale.x;
                var rc = new Vector3[4];
                rt.GetWorldCorners(rc);
                // World units: the pad is scaled by lossyScale to match the corner coordinates.
                float dx = (vLeft + LeftPad * s) - rc[0].x;
                rt.position += new Vector3(dx, 0f, 0f);

                if (!rows.TryGetValue(go, out var r) || r.Minus == null || r.Plus == null) continue;
                var pr = r.Plus.transform as RectTransform;
                var mr = r.Minus.transform as RectTransform;
                float w = pr.rect.width * s;
                // Puts Plus's right edge Gap in from the viewport's right edge, whatever its
                // pivot. With pivot 0 the position is vRight - Gap*s - w.
                pr.position = new Vector3(vRight - Gap * s - w * (1f - pr.pivot.x), pr.position.y, pr.position.z);
                // Minus sits one button width plus one more Gap to the left of Plus.
                mr.position = new Vector3(vRight - Gap * s - w - Gap * s - w * (1f - mr.pivot.x), mr.position.y, mr.position.z);
            }
        }

        // ================================================================ widgets

        // Borrow a stock button as a template (sprite, font, ColorBlock).
        internal static Button Template() {
            var gui = InventoryGui.instance;
            return gui != null ? gui.m_tabCraft : null;
        }

        // The templates come along with the game's localization, gamepad and tooltip components;
        // remove them from the copy.
        internal static void Strip(GameObject go) {
            foreach (var c in go.GetComponentsInChildren<Component>(true)) {
                if (c == null) continue;
                var tn = c.GetType().Name;
                if (tn.Contains("Locali") || tn == "UIGamePad" || tn == "UITooltip") UnityEngine.Object.Destroy(c);
            }
        }

        private static Button MakeButton(Transform parent, string label, float x, float size, Action onClick) {
            var tpl = Template();
            GameObject go;
            if (tpl != null) go = UnityEngine.Object.Instantiate(tpl.gameObject, parent);
            else {
                go = new GameObject("btn", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(parent, false);
            }
            go.name = "SmithAndSaga_" + (label == "+" ? "Plus" : "Minus");
            Strip(go);
            var b = go.GetComponent<Button>();
            // A fresh event drops listeners copied from the template button.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => onClick());
            b.interactable = true;

            var rt = go.GetComponent<RectTransform>();
            // Anchored at the row's right middle with a left pivot, so a negative x places the
            // button inside the row.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(x, 0f);

            // The TMP_Text comes along with the template; show the sign centred and filling the button.
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) {
                t.text = label;
                t.enableAutoSizing = false;
                // Example: size 26 gives 19.5; never below 14.
                t.fontSize = Mathf.Max(14f, size * 0.75f);
                t.alignment = TextAlignmentOptions.Center;
                var r = t.rectTransform;
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
            }
            return b;
        }

        private static Row MakeRow(GameObject el) {
            var rt = el.transform as RectTransform;
            // Falls back to 32 when the row has no height yet.
            float h = rt.rect.height > 1f ? rt.rect.height : 32f;
            // Example: h = 32 gives 26; the result always lies in 22..30.
            float size = Mathf.Clamp(h - 6f, 22f, 30f);
            // The level bars must stop clear of the buttons' column, so narrow them and shift them left by its width.
            float edge = size * 2f + 18f;
            foreach (var n in new[] { "levelbar", "levelbar_total", "currentlevel" }) {
                var bar = el.transform.Find(n) as RectTransform;
                if (bar == null) continue;
                bar.sizeDelta = new Vector2(BarWidth, bar.sizeDelta.y);
                bar.anchoredPosition = new Vector2(bar.anchoredPosition.x - edge, bar.anchoredPosition.y);
                var gb = bar.GetComponent<GuiBar>();
                // Any exception from SetWidth is ignored; the sizeDelta set above still applies.
                if (gb != null) { try { gb.SetWidth(BarWidth); } catch { } }
                // The level and bonus texts get the bar's width.
                foreach (Transform ch in bar) {
                    var c = ch as RectTransform;
                    if (c != null && (ch.name == "leveltext" || ch.name == "bonustext")) c.sizeDelta = new Vector2(BarWidth, c.sizeDelta.y);
                }
            }
            return new Row {
                Plus = MakeButton(el.transform, "+", -Gap - size, size, () => Click(el, plus: true)),
                Minus = MakeButton(el.transform, "-", -Gap * 2f - size * 2f, size, () => Click(el, plus: false))
            };
        }

        // ================================================================ exp text

        private static void EnsureExp(SkillsDialog d) {
            // Created once and then reused across openings while the object still exists.
            if (expText != null) return;
            var frame = Frame(d);
            if (frame == null) return;
            var src = d.m_totalSkillText;
            if (src == null) return;
            var go = UnityEngine.Object.Instantiate(src.gameObject, frame);
            go.name = "SmithAndSaga_Exp";
            go.SetActive(true);
            Strip(go);
            expText = go.GetComponent<TMP_Text>();
            var rt = expText.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(240f, 40f);
            // Sits in the frame's top-right corner, 28 in and 14 down.
            rt.anchoredPosition = new Vector2(-28f, -14f);
            expText.alignment = TextAlignmentOptions.TopRight;
            expText.textWrappingMode = TextWrappingModes.NoWrap;
        }

        // ================================================================ input

        private static void Click(GameObject el, bool plus) {
            var p = Player.m_localPlayer;
            if (p == null || !rows.TryGetValue(el, out var r) || r.Skill == null) return;
            bool changed = plus ? SkillTweaks.RaiseOne(p, r.Skill) : SkillTweaks.LowerOne(p, r.Skill);
            // Only an actual change updates the level display; otherwise the buttons and pool text
            // are refreshed as they stand.
            if (changed) Ui.SetSkillLevel(r.Skill, r.Skill.m_level, false);
            else Refresh();
        }

        // ================================================================ state

        public static void Refresh() {
            var p = Player.m_localPlayer;
            if (p == null) return;
            float pool = SkillTweaks.GetPool(p);
            // Invariant culture always gives a '.' separator. "0.#" shows at most one decimal:
            // 12.34 becomes "12.3", 5 becomes "5".
            if (expText != null) expText.text = "exp: " + pool.ToString("0.#", CultureInfo.InvariantCulture);
            foreach (var kv in rows) {
                var r = kv.Value;
                if (r.Skill == null || r.Minus == null || r.Plus == null) continue;
                // Lowering is possible while a whole level remains or progress toward the next
                // level is stored.
                r.Minus.interactable = r.Skill.m_level >= 1f || r.Skill.m_accumulator > 0f;
                // The 0.0001 slack keeps float rounding from dimming the button when the pool
                // exactly covers the cost, e.g. a pool of 9.99999 against a cost of 10. Level 100
                // is the cap.
                r.Plus.interactable = r.Skill.m_level < 100f && pool + 0.0001f >= SkillTweaks.NeedForNext(r.Skill);
                Dim(r.Minus);
                Dim(r.Plus);
            }
        }

        private static void Dim(Button b) {
            // Only the label alpha changes; the button's own graphic stays as it is.
            float a = b.interactable ? 1f : 0.35f;
            foreach (var t in b.GetComponentsInChildren<TMP_Text>(true)) {
                var c = t.color; c.a = a; t.color = c;
            }
        }

        // Marks the frame we have already grown, so re-runs no-op.
        internal class WidenedMarker : MonoBehaviour { }
    }
}
