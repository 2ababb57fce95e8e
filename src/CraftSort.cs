/*
 * Reorders the crafting station's recipe list right after the game builds it, and keeps a small
 * mode selector bar above the entries. A Harmony postfix calls Resort. Resort reads the private
 * recipe list by reflection, sorts a copy with a stable LINQ chain whose first key is
 * craftability, and writes the result back into the same list. It then moves each entry's UI
 * element below the bar and resizes the list root to fit. The bar is built once from a clone of
 * the craft tab button, and its icons are drawn at runtime by SortIcons into cached textures. A
 * click stores the chosen mode and asks the GUI to refresh its crafting panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

// Sorts the crafting station recipe list. Recipes that cannot be crafted
// sink to the bottom, and a selector at the top of the list offers the
// game's order, name order or an order on the items themselves (weapons
// by skill, then armour, accessories, ammunition, torches, tools,
// consumables, materials, and the rest last).
namespace SmithAndSaga
{
    internal static class CraftSort
    {
        /// <summary>
        /// Looked up from the runtime type of the first list entry, because the entry type is only
        /// reached through reflection. If pCanCraft stays null, every entry counts as craftable.
        /// </summary>
        private static PropertyInfo pRecipe, pElement, pCanCraft;

        internal static StringComparer NameComparer
        {
            get
            {
                // Built once, on first use. It compares names ignoring case under the "ja-JP"
                // culture. If that culture cannot be created, it falls back to ordinal
                // ignore-case.
                if (nameComparer == null)
                {
                    try { nameComparer = StringComparer.Create(new CultureInfo("ja-JP"), true); }
                    catch { nameComparer = StringComparer.OrdinalIgnoreCase; }
                }
                return nameComparer;
            }
        }

        internal static int CategoryRank(ItemDrop.ItemData.SharedData s)
        {
            // Tools and torches are kept out of the weapon branch, so they fall to their own ranks
            // at 190 and 180.
            if (Stats.IsWeapon(s) && s.m_itemType != ItemDrop.ItemData.ItemType.Tool
                && s.m_itemType != ItemDrop.ItemData.ItemType.Torch)
            {
                int idx = Array.IndexOf(SnS.WeaponSkills, s.m_skillType);
                bool twoHanded = s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                // The rank is two slots per skill, with the second slot for two-handed items. For
                // example, skill index 3 gives 10+6+1 = 17 when two-handed and 16 otherwise. A
                // skill missing from SnS.WeaponSkills counts as index 40, which gives 90 or 91.
                // For any index up to 44, weapons stay below the shield's 100.
                return 10 + (idx < 0 ? 40 : idx) * 2 + (twoHanded ? 1 : 0);
            }
            // The other types are spaced ten apart. Both ammunition types share 170, and unlisted
            // types get 300. Resort uses 999 for entries without a recipe or item, so those come
            // last within their craftability group.
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return 100;
                case ItemDrop.ItemData.ItemType.Helmet: return 110;
                case ItemDrop.ItemData.ItemType.Chest: return 120;
                case ItemDrop.ItemData.ItemType.Legs: return 130;
                case ItemDrop.ItemData.ItemType.Shoulder: return 140;
                case ItemDrop.ItemData.ItemType.Utility: return 150;
                case ItemDrop.ItemData.ItemType.Trinket: return 160;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 170;
                case ItemDrop.ItemData.ItemType.Torch: return 180;
                case ItemDrop.ItemData.ItemType.Tool: return 190;
                case ItemDrop.ItemData.ItemType.Consumable: return 200;
                case ItemDrop.ItemData.ItemType.Material: return 210;
                default: return 300;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static class AfterList
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Any exception is logged as a warning and swallowed, so a failed sort leaves the
                // game's list as it was built.
                try { Resort(__instance); }
                catch (Exception e) { SnS.Log.LogWarning("Sort failed: " + e.Message); }
            }
        }

        public static void Resort(InventoryGui gui)
        {
            // listField is null when the private field was not found.
            if (listField == null) return;
            IList list = listField.GetValue(gui) as IList;
            if (list == null) return;
            // The bar is created before the offset is read, because ButtonOffset returns 0 while
            // the bar is missing.
            EnsureButton(gui);
            float off = ButtonOffset(gui);
            if (list.Count > 0)
            {
                Type et = list[0].GetType();
                if (pRecipe == null)
                {
                    pRecipe = AccessTools.Property(et, "Recipe");
                    pElement = AccessTools.Property(et, "InterfaceElement");
                    pCanCraft = AccessTools.Property(et, "CanCraft");
                }
                if (pRecipe == null || pElement == null) return;    // try again next time
                List<object> items = new List<object>();
                // The sort runs over this copy, so clearing and refilling the original list below
                // cannot disturb it.
                foreach (object o in list) items.Add(o);
                // OrderBy is stable, so ties keep the game's order.
                Dictionary<object, int> index = new Dictionary<object, int>();
                // This holds each entry's original position and is the tie key for the default
                // mode.
                for (int i = 0; i < items.Count; i++) index[items[i]] = i;
                Func<object, Recipe> rec = o => pRecipe.GetValue(o, null) as Recipe;
                Func<object, string> name = o =>
                {
                    Recipe r = rec(o);
                    return r != null && r.m_item != null ? Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name) : string.Empty;
                };
                Func<object, int> cat = o =>
                {
                    Recipe r = rec(o);
                    return r != null && r.m_item != null ? CategoryRank(r.m_item.m_itemData.m_shared) : 999;
                };
                Func<object, int> stationLevel = o => { Recipe r = rec(o); return r != null ? r.m_minStationLevel : 0; };
                // The key is 0 for craftable entries and 1 for the rest, so uncraftable recipes
                // sink whatever the mode.
                Func<object, int> uncraftable = o => pCanCraft != null && (bool)pCanCraft.GetValue(o, null) ? 0 : 1;
                IOrderedEnumerable<object> primary = items.OrderBy(uncraftable);
                IEnumerable<object> ordered;
                // Mode 1 sorts by name. Mode 2 sorts by category rank, then minimum station level,
                // then name; for example, two craftable swords of equal rank put station level 1
                // before level 2. Any other value keeps the game's order.
                switch (SnS.CraftSortMode.Value)
                {
                    case 1: ordered = primary.ThenBy(name, NameComparer); break;
                    case 2: ordered = primary.ThenBy(cat).ThenBy(stationLevel).ThenBy(name, NameComparer); break;
                    default: ordered = primary.ThenBy(o => index[o]); break;
                }
                // The sorted order is materialised here, before the list is cleared and refilled.
                List<object> sorted = ordered.ToList();
                list.Clear();
                foreach (object o in sorted) list.Add(o);
                float space = gui.m_recipeListSpace;
                for (int i = 0; i < list.Count; i++)
                {
                    GameObject obj = pElement.GetValue(list[i], null) as GameObject;
                    // Each entry sits at y = -off - i*space. For example, with a space of 32 the
                    // offset is 36, so the third entry (i = 2) goes to -100.
                    if (obj != null) ((RectTransform)obj.transform).anchoredPosition = new Vector2(0f, -off - i * space);
                }
            }
            RectTransform root = gui.m_recipeListRoot;
            // The list height is never smaller than the game's private base size. An empty list
            // needs only the bar's offset.
            float want = Mathf.Max(Traverse.Create(gui).Field("m_recipeListBaseSize").GetValue<float>(), list.Count * gui.m_recipeListSpace + off);
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, want);
        }

        /// <summary>
        /// One Image array per mode, indexed by mode value, used to dim the modes that are not
        /// selected.
        /// </summary>
        private static readonly List<Image[]> modeIcons = new List<Image[]>();

        // height of the selector bar the recipes have to make room for
        private static float ButtonOffset(InventoryGui gui)
        {
            // The bar is one row tall and placed 2 pixels below the top. Adding 4 therefore leaves
            // a 2-pixel gap between the bar's bottom and the first recipe.
            return bar != null ? gui.m_recipeListSpace + 4f : 0f;
        }

        /// <summary>
        /// A mode value is an index into this array. Its length sets both the clamp range and the
        /// number of buttons.
        /// </summary>
        public static readonly string[] ModeLabels = { "標準", "名前順", "カテゴリ順" };

        public static void Select(int mode)
        {
            // Out-of-range values are clamped, so 5 becomes 2 and -1 becomes 0.
            SnS.CraftSortMode.Value = Mathf.Clamp(mode, 0, ModeLabels.Length - 1);
            InventoryGui gui = InventoryGui.instance;
            // Calls the GUI's private UpdateCraftingPanel with the argument false.
            if (gui != null) Traverse.Create(gui).Method("UpdateCraftingPanel", false).GetValue();
        }

        // A bar the width of the recipe list, cloned from the crafting tab
        // button with its text and localisation stripped, holding one
        // button per sort mode. Built on demand so no bundle is needed.
        public static void EnsureButton(InventoryGui gui)
        {
            try
            {
                // The bar is built only once. If the tab or the list root is missing, nothing is
                // built and the next call tries again.
                if (bar == null && gui.m_tabCraft != null && gui.m_recipeListRoot != null)
                {
                    bar = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, gui.m_recipeListRoot);
                    bar.name = "SmithAndSaga_SortBar";
                    foreach (Component cmp in bar.GetComponentsInChildren<Component>(true))
                    {
                        if (cmp == null) continue;
                        string t = cmp.GetType().Name;
                        // Strips components whose type name contains "Locali", and any UIGamePad,
                        // from the clone. Unity's Destroy takes effect at the end of the frame.
                        if (t.Contains("Locali") || t == "UIGamePad") UnityEngine.Object.Destroy(cmp);
                    }
                    foreach (TMPro.TMP_Text txt in bar.GetComponentsInChildren<TMPro.TMP_Text>(true))
                        UnityEngine.Object.Destroy(txt.gameObject);
                    Button whole = bar.GetComponent<Button>();
                    // The cloned tab keeps its look, but its click handlers are replaced by an
                    // empty event and it is made non-interactable; only the child mode buttons
                    // respond.
                    if (whole != null) { whole.onClick = new Button.ButtonClickedEvent(); whole.interactable = false; }
                    RectTransform rt = bar.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(1f, 1f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    // Anchored to the top edge and stretched across the full width, inset 4 pixels
                    // on each side, and one recipe row tall.
                    rt.sizeDelta = new Vector2(-8f, gui.m_recipeListSpace);
                    rt.anchoredPosition = new Vector2(0f, -2f);
                    float bsz = gui.m_recipeListSpace - 6f;
                    modeIcons.Clear();
                    for (int i = 0; i < ModeLabels.Length; i++) modeIcons.Add(MakeModeButton(bar.transform, i, bsz));
                }
                if (bar != null)
                {
                    // As the last sibling, the bar is drawn over the recipe elements.
                    bar.transform.SetAsLastSibling();
                    int cur = Mathf.Clamp(SnS.CraftSortMode.Value, 0, ModeLabels.Length - 1);
                    for (int i = 0; i < modeIcons.Count; i++)
                        foreach (Image im in modeIcons[i])
                            if (im != null) im.color = new Color(1f, 1f, 1f, i == cur ? 1f : 0.3f);
                }
            }
            catch (Exception e) { SnS.Log.LogWarning("Sort bar: " + e.Message); }
        }

        /// <summary>
        /// Creates a button centred in the bar that is 1.6 sizes wide. Modes 0, 1 and 2 sit at x =
        /// -2.2, 0 and +2.2 sizes. A fully transparent background image acts as the click target.
        /// </summary>
        private static Image[] MakeModeButton(Transform parent, int mode, float size)
        {
            GameObject go = new GameObject("SortMode" + mode);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size * 1.6f, size);
            rt.anchoredPosition = new Vector2((mode - 1) * size * 2.2f, 0f);
            Image bg = go.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0f);
            Button b = go.AddComponent<Button>();
            b.targetGraphic = bg;
            // Copied so that each listener captures its own mode value.
            int m = mode;
            b.onClick.AddListener(() => Select(m));
            List<Image> icons = new List<Image>();
            if (mode == 2)
            {
                // Looked up by prefab name. Any icon not found is shown as a plain square instead.
                string[] covered = { "SwordIron", "ShieldBronzeBuckler", "HelmetBronze", "ArrowWood" };
                for (int k = 0; k < covered.Length; k++)
                {
                    Sprite sp = ItemIcon(covered[k]);
                    Image im = Child(go.transform, sp ?? SortIcons.Square(),
                        new Vector2(((k % 2) - 0.5f) * size * 0.52f, (0.5f - k / 2) * size * 0.52f), size * 0.5f);
                    icons.Add(im);
                }
            }
            else
            {
                icons.Add(Child(go.transform, mode == 0 ? SortIcons.List() : SortIcons.Alpha(), Vector2.zero, size));
            }
            return icons.ToArray();
        }

        private static Image Child(Transform parent, Sprite sp, Vector2 pos, float size)
        {
            GameObject go = new GameObject("icon");
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = pos;
            Image im = go.AddComponent<Image>();
            im.sprite = sp;
            im.preserveAspect = true;
            // Icons ignore raycasts, so clicks pass through to the button's background image.
            im.raycastTarget = false;
            return im;
        }

        private static Sprite ItemIcon(string prefab)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject p = db != null ? db.GetItemPrefab(prefab) : null;
            ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
            // Returns null if ObjectDB, the prefab or its ItemDrop is missing.
            return d != null ? d.m_itemData.GetIcon() : null;
        }

        private static StringComparer nameComparer;
        /// <summary>
        /// Resolved when the type is first used, and null if the game lacks the field.
        /// </summary>
        private static FieldInfo listField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static GameObject bar;
    }

    /// <summary>
    /// Draws small icons on 64×64 transparent textures, one square at a time. Each sprite is built
    /// on its first request and cached in a static field.
    /// </summary>
    internal static class SortIcons
    {
        private const int N = 64;
        private static readonly Color Ink = new Color(0.96f, 0.86f, 0.62f, 1f);

        private static Texture2D NewTex()
        {
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            // A default Color32 array is transparent, so every icon starts blank.
            Color32[] clear = new Color32[N * N];
            t.SetPixels32(clear);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        /// <summary>
        /// Fills a w×h block from (x, y), with y counted up from the texture's bottom edge. Pixels
        /// outside the texture are skipped.
        /// </summary>
        private static void Rect(Texture2D t, int x, int y, int w, int h)
        {
            for (int i = x; i < x + w; i++)
            for (int j = y; j < y + h; j++)
                if (i >= 0 && j >= 0 && i < N && j < N) t.SetPixel(i, j, Ink);
        }

        private static void Glyph(Texture2D t, string[] g, int x, int yTop, int s)
        {
            for (int r = 0; r < g.Length; r++)
                for (int c = 0; c < g[r].Length; c++)
                    if (g[r][c] == '#') Rect(t, x + c * s, yTop - (r + 1) * s, s, s);
        }

        private static Sprite Done(Texture2D t)
        {
            // SetPixel changes only reach the texture after Apply. The sprite is centred and uses
            // 100 pixels per unit.
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
        }

        public static Sprite List()
        {
            if (list != null) return list;
            Texture2D t = NewTex();
            for (int k = 0; k < 3; k++)
            {
                // Three rows at y = 12, 30 and 48, each with a 6-pixel square at x = 6 and a
                // 40-pixel bar starting at x = 18.
                Rect(t, 6, 12 + k * 18, 6, 6);
                Rect(t, 18, 12 + k * 18, 40, 6);
            }
            return list = Done(t);
        }

        private static readonly string[] GlyphA = {
            ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" };
        private static readonly string[] GlyphZ = {
            "#####", "....#", "...#.", "..#..", ".#...", "#....", "#####" };

        public static Sprite Alpha()
        {
            if (alpha != null) return alpha;
            Texture2D t = NewTex();
            // Each glyph is 7 rows of 4 pixels, 28 in all. The first spans y 34 to 61 and the
            // second y 2 to 29.
            Glyph(t, GlyphA, 6, 62, 4);
            Glyph(t, GlyphZ, 6, 30, 4);
            Rect(t, 42, 16, 6, 44);
            // A 6×44 shaft at x = 42, with nine rows below it that widen from 1 pixel at (45, 16)
            // to 17 pixels at y = 8, forming a downward point.
            for (int k = 0; k < 9; k++) Rect(t, 45 - k, 16 - k, 1 + k * 2, 1);
            return alpha = Done(t);
        }

        public static Sprite Square()
        {
            if (square != null) return square;
            Texture2D t = NewTex();
            Rect(t, 12, 12, 40, 40);
            return square = Done(t);
        }

        public static Sprite Check()
        {
            if (tick != null) return tick;
            Texture2D t = NewTex();
            // Two 5-pixel-thick strokes that meet at (26, 14).
            Line(t, 8, 34, 26, 14, 5);
            Line(t, 26, 14, 58, 52, 5);
            return tick = Done(t);
        }

        private static void Line(Texture2D t, int x0, int y0, int x1, int y1, int r)
        {
            // The step count is the longer axis length, so every pixel along that axis is stamped.
            // For example, (8, 34) to (26, 14) takes 20 steps. Equal endpoints stamp a single
            // disc.
            int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
            for (int k = 0; k <= steps; k++)
            {
                float f = steps == 0 ? 0f : (float)k / steps;
                int cx = Mathf.RoundToInt(Mathf.Lerp(x0, x1, f)), cy = Mathf.RoundToInt(Mathf.Lerp(y0, y1, f));
                for (int i = -r; i <= r; i++)
                    for (int j = -r; j <= r; j++)
                        if (i * i + j * j <= r * r) Rect(t, cx + i, cy + j, 1, 1);
            }
        }

        private static Sprite list, alpha, square, tick;
    }
}
