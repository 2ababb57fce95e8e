/*
 * Adds an in-game overlay to the inventory screen for editing equipment stats at the current
 * crafting station and for tuning per-skill attack speed and attack multipliers from the skills
 * dialog. A cloned tab opens the editor. The editor gathers the station's editable recipe items
 * and hides the native crafting panel through its CanvasGroup. Tick closes the editor when the
 * inventory hides, the player is gone or the station is left. Draw scales everything to a virtual
 * screen 1080 units high and shows either the editor window or the skills panel, never both,
 * covering each with Blocker. Skill hooks record the dialog, its skill list and clicked rows so
 * the panel can resolve the selected skill, and edits are written through StatStore, Motion or
 * config entries.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SmithAndSaga {
  internal static class Ui {

    /// <summary>
    /// True while the skills panel shows the speed and multiplier page for speedSkill instead of
    /// the skill picker; CloseSpeed and the panel's close button clear it.
    /// </summary>
    private static bool speedOpen;
    private static Skills.SkillType speedSkill;
    /// <summary>
    /// Shown under the picker when the chosen skill has no weapon type; while non-null, Tick also
    /// checks it to close the panel once the inventory hides.
    /// </summary>
    private static string skillMessage;

    // ------- Style -------
    private static Font font;
    /// <summary>
    /// One-pixel textures rebuilt by BuildStyles and used as backgrounds for the window, normal
    /// rows and the selected row.
    /// </summary>
    private static Texture2D bgTex, rowTex, selTex;
    private static GUIStyle winStyle, labelStyle, headStyle, btnStyle, selBtnStyle, toggleStyle, smallStyle, valueStyle;
    /// <summary>
    /// Font size the styles were last built for; -1 forces the first build.
    /// </summary>
    private static int builtFontSize = -1;

    // state
    private static List<string> stationItems = new List<string>();
    /// <summary>
    /// Localized station name, used in the editor window title.
    /// </summary>
    private static string stationName = string.Empty;
    /// <summary>
    /// Prefab name of the item whose stats are drawn; OpenEditor keeps it across openings only
    /// while the station still offers it.
    /// </summary>
    private static string selectedItem;
    /// <summary>
    /// Only grows: Draw stores the window's width only when it exceeds this value, and CraftingRect
    /// still narrows it to fit the screen.
    /// </summary>
    private static float editorWidth = 1080f;   // 最後に編集したサイズを覚える
    /// <summary>
    /// Height of the speed page; it grows when the window is dragged taller and is capped at the
    /// virtual screen height minus 40.
    /// </summary>
    private static float skillWinHeight = 560f;
    private static Vector2 listScroll, statScroll;
    /// <summary>
    /// Null until EnsureTab clones the craft tab; once set, craftingGroup has also been found or
    /// created.
    /// </summary>
    private static Button editTab;
    private static CanvasGroup craftingGroup;
    public static bool EditorOpen;

    // ---------------- tab / groups ----------------

    // 製作・強化タブの横に「編集」タブを一度だけ作り、製作パネルの CanvasGroup を押さえる。
    // The tab is shown only while the player is at a crafting station, where the editor can open.
    public static void EnsureTab(InventoryGui gui) {
      // Creation happens once and waits until both native tabs exist, because their positions
      // decide where the new tab goes.
      if (editTab == null && gui.m_tabCraft != null && gui.m_tabUpgrade != null) {
        GameObject go = Object.Instantiate(gui.m_tabCraft.gameObject, gui.m_tabCraft.transform.parent);
        go.name = "SmithAndSaga_EditTab";
        SkillUi.Strip(go);
        editTab = go.GetComponent<Button>();
        // A fresh event drops the craft tab's own click action.
        editTab.onClick = new Button.ButtonClickedEvent();
        editTab.onClick.AddListener(OpenEditor);
        // Every TMP_Text in the clone, including inactive ones, gets the new label, so none of the
        // craft tab's text remains.
        foreach (TMPro.TMP_Text t in go.GetComponentsInChildren<TMPro.TMP_Text>(true)) t.text = "編集";
        // One tab step past the upgrade tab: with the craft tab at x 0 and upgrade at 124, it sits at 248.
        Vector2 craft = ((RectTransform)gui.m_tabCraft.transform).anchoredPosition;
        Vector2 upgrade = ((RectTransform)gui.m_tabUpgrade.transform).anchoredPosition;
        ((RectTransform)go.transform).anchoredPosition = upgrade + (upgrade - craft);
        craftingGroup = gui.m_crafting.GetComponent<CanvasGroup>();
        // A CanvasGroup is added when the crafting panel has none, so SetCraftingHidden can hide
        // the panel without deactivating its object.
        if (craftingGroup == null) craftingGroup = gui.m_crafting.gameObject.AddComponent<CanvasGroup>();
      }
      // Visibility is re-evaluated on every call, not only at creation, so the tab follows the
      // player entering and leaving stations.
      if (editTab != null)
        editTab.gameObject.SetActive(Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentCraftingStation() != null);
    }

    // 施設の製作レシピに出る編集可能な装備を、カテゴリ・施設レベル・名前の順に並べる
    public static void OpenEditor() {
      // Without a current station or an ObjectDB the method returns early and EditorOpen is left
      // unchanged.
      Player localPlayer = Player.m_localPlayer;
      CraftingStation station = localPlayer != null ? localPlayer.GetCurrentCraftingStation() : null;
      if (station == null || ObjectDB.instance == null) return;
      stationName = Localization.instance.Localize(station.m_name);
      // A recipe matches when its station name equals the current one; a recipe with no station
      // counts only at the station named "$piece_workbench". The item must pass Stats.IsEditable
      // and have shared data in StatStore. Grouping by prefab name merges several recipes for one
      // item and keeps the lowest station level, so recipes at levels 3 and 1 sort the item as
      // level 1. The last ThenBy on prefab name breaks remaining ties.
      stationItems = ObjectDB.instance.m_recipes
        .Where(r => r != null && r.m_item != null
                    && ((r.m_craftingStation != null ? r.m_craftingStation.m_name == station.m_name
                                                    : station.m_name == "$piece_workbench")
                        && r.m_item.m_itemData != null && r.m_item.m_itemData.m_shared != null
                        && Stats.IsEditable(r.m_item.m_itemData.m_shared) && StatStore.GetShared(r.m_item.gameObject.name) != null))
        .GroupBy(r => r.m_item.gameObject.name)
        .Select(g => new { Name = g.Key, Level = g.Min(r => r.m_minStationLevel) })
        .OrderBy(x => CraftSort.CategoryRank(StatStore.GetShared(x.Name)))
        .ThenBy(x => x.Level)
        .ThenBy(x => Localization.instance.Localize(StatStore.GetShared(x.Name).m_name), CraftSort.NameComparer)
        .ThenBy(x => x.Name)
        .Select(x => x.Name)
        .ToList();
      // With an empty list this leaves selectedItem null; EditorWindow then shows the empty-list
      // label and no stats.
      if (selectedItem == null || !stationItems.Contains(selectedItem)) selectedItem = stationItems.FirstOrDefault();
      EditorOpen = true;
      SetCraftingHidden(true);
    }

    public static void CloseEditor() {
      // The guard makes repeated calls harmless, so SaveDirty runs once per opening.
      if (!EditorOpen) return;
      EditorOpen = false;
      SetCraftingHidden(false);
      StatStore.SaveDirty();
    }

    /// <summary>
    /// Zero alpha with raycasts and interaction off hides and disables the panel while it stays
    /// active; before EnsureTab has found the group this does nothing.
    /// </summary>
    private static void SetCraftingHidden(bool hidden) {
      if (craftingGroup == null) return;
      craftingGroup.alpha = hidden ? 0f : 1f;
      craftingGroup.blocksRaycasts = !hidden;
      craftingGroup.interactable = !hidden;
    }

    // ---------------- skills (game's own SkillsDialog) ----------------

    private static SkillsDialog skillsDialog;
    private static List<Skills.Skill> skillList;
    // クリックされたスキル。setup のたびに消し、SelectedSkill で優先する。
    private static Skills.Skill pickedSkill;

    /// <summary>
    /// Runs whenever the game sets up the skills dialog. Row indexes into elements are used
    /// directly as indexes into skillList here, in OnSkillClicked and in SetSkillLevel. pickedSkill
    /// is cleared because the list may have changed.
    /// </summary>
    public static void OnSkillsSetup(SkillsDialog dlg, Player player, List<GameObject> elements) {
      skillsDialog = dlg;
      pickedSkill = null;
      SkillUi.OnSetup(dlg, player, elements);
      skillList = player.GetSkills().GetSkillList();
      if (elements == null) return;
      foreach (GameObject el in elements) {
        // The marker stops a second click listener from being added when the same row object is
        // set up again.
        if (el == null || el.GetComponent<SkillClickMarker>() != null) continue;
        el.AddComponent<SkillClickMarker>();
        Button b = el.GetComponent<Button>();
        // A Button is added only to rows without one, using the row's Image as target graphic so
        // the colour tints show.
        if (b == null) {
          b = el.AddComponent<Button>();
          b.targetGraphic = el.GetComponent<Image>();
          ColorBlock cb = b.colors;
          // 選択色はゲーム全体と同じ橙色に寄せる。
          cb.selectedColor = new Color(1.0f, 0.85f, 0.5f, 1f);
          cb.highlightedColor = new Color(1.0f, 0.95f, 0.8f, 1f);
          b.colors = cb;
        }
        // A per-iteration copy is captured so each listener passes its own row.
        GameObject target = el;
        // The dialog is checked at click time, so the click goes to whichever dialog was set up
        // last.
        b.onClick.AddListener(() => { if (skillsDialog != null) skillsDialog.SkillClicked(target); });
      }
    }

    // ゲームのスキル画面が出ている間 (インベントリ表示中で、最後に setup したダイアログがアクティブ)。
    private static bool SkillsVisible() {
      return InventoryGui.IsVisible() && skillsDialog != null && skillsDialog.gameObject.activeInHierarchy;
    }

    public static void OnSkillClicked(int idx) {
      // Out-of-range indexes are ignored and the previous pick stays.
      if (skillList != null && idx >= 0 && idx < skillList.Count) pickedSkill = skillList[idx];
    }

    // 現在選択中のスキル。
    private static Skills.Skill SelectedSkill() {
      if (skillsDialog == null || skillList == null) return null;
      // クリックしたスキルを最優先。無い場合だけダイアログの選択位置にフォールバック。
      if (pickedSkill != null && skillList.Contains(pickedSkill)) return pickedSkill;
      // Reads the dialog's private m_selectionIndex through Harmony's Traverse; an index outside
      // the list yields null.
      int idx = Traverse.Create(skillsDialog).Field("m_selectionIndex").GetValue<int>();
      return idx >= 0 && idx < skillList.Count ? skillList[idx] : null;
    }

    /// <summary>
    /// Returns the panel to the picker page and drops any message.
    /// </summary>
    public static void CloseSpeed() { speedOpen = false; skillMessage = null; }

    // スキルを指定レベルに設定し、表示中のレベル数字とバーをその場で描き替える。
    // 開きっぱなしの表はゲームの RefreshList では更新されないので、行の部品を直接触る。
    //   resetProgress = false で経験値は据え置き
    internal static void SetSkillLevel(Skills.Skill sk, float level, bool resetProgress = true) {
      // The level is clamped to 0..100, so 120 becomes 100. It is set before the try block, so the
      // change stands even if the row redraw fails or returns early.
      sk.m_level = Mathf.Clamp(level, 0f, 100f);
      if (resetProgress) sk.m_accumulator = 0f;
      try {
        Player p = Player.m_localPlayer;
        // Without a player, dialog or list, only the stored value changes and no row is redrawn.
        if (p == null || skillsDialog == null || skillList == null) return;
        int row = skillList.IndexOf(sk);
        List<GameObject> elements = Traverse.Create(skillsDialog).Field("m_elements").GetValue<List<GameObject>>();
        if (elements == null || row < 0 || row >= elements.Count) return;
        Transform el = elements[row].transform;
        // The total bar uses the level that Skills reports for the skill, not the raw m_level.
        float totalLevel = p.GetSkills().GetSkillLevel(sk.m_info.m_skill);

        // 現在レベルの整数
        Transform lvl = FindDeep(el, "leveltext");
        // The level text is truncated, so 37.9 shows as "37".
        if (lvl != null) { var t = lvl.GetComponent<TMPro.TMP_Text>(); if (t != null) t.text = ((int)sk.m_level).ToString(); }
        // Bars take fractions of 0..1: level 50 becomes 0.5.
        SetBar(el, "levelbar", sk.m_level / 100f);
        SetBar(el, "levelbar_total", totalLevel / 100f);
        SetBar(el, "currentlevel", sk.GetLevelPercentage());
        SkillUi.Refresh();
      } catch (System.Exception e) {
        // Failures while redrawing are logged as warnings, not rethrown.
        SnS.Log.LogWarning("Skill row refresh: " + e.Message);
      }
    }

    /// <summary>
    /// Missing children or bars are skipped silently.
    /// </summary>
    private static void SetBar(Transform root, string name, float v) {
      Transform t = FindDeep(root, name);
      if (t == null) return;
      GuiBar bar = t.GetComponent<GuiBar>();
      if (bar != null) bar.SetValue(v);
    }

    // 子孫から名前で探す (ゲームの Utils.FindChild と同じ)
    private static Transform FindDeep(Transform root, string name) {
      // Depth-first search: the root is checked first, then each child subtree in order, and the
      // first match is returned; null when nothing matches.
      if (root.name == name) return root;
      for (int i = 0; i < root.childCount; i++) {
        Transform r = FindDeep(root.GetChild(i), name);
        if (r != null) return r;
      }
      return null;
    }

    // インベントリが消えたり製作台から離れたら自動で閉じる。
    public static void Tick() {
      if (EditorOpen && (!InventoryGui.IsVisible() || Player.m_localPlayer == null
                         || Player.m_localPlayer.GetCurrentCraftingStation() == null)) CloseEditor();
      // The speed panel and its message close only when the inventory hides.
      if ((speedOpen || skillMessage != null) && !InventoryGui.IsVisible()) CloseSpeed();
      Blocker.EndFrameCheck();
    }

    /// <summary>
    /// The speed page counts as visible only while the inventory is shown.
    /// </summary>
    private static bool SpeedVisible() { return speedOpen && InventoryGui.IsVisible(); }

    // ---------------- drawing ----------------

    private static void BuildStyles() {
      // The configured size is clamped to 10..32, so a setting of 40 builds size-32 styles.
      int sz = Mathf.Clamp(SnS.UiFontSize.Value, 10, 32);
      if (winStyle != null && builtFontSize == sz) return;   // 変更時のみ再生成
      builtFontSize = sz;
      // The OS font is created once, at the first size; later size changes only set fontSize on
      // the styles. If creation throws, font stays null and is tried again on the next rebuild.
      if (font == null) {
        try { font = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo UI", "Meiryo", "MS UI Gothic", "MS Gothic", "Arial" }, sz); }
        catch { font = null; }
      }
      // Textures are created again on every rebuild.
      bgTex = Tex(new Color(0.10f, 0.10f, 0.12f, 0.97f));
      rowTex = Tex(new Color(0.18f, 0.18f, 0.21f, 1f));
      selTex = Tex(new Color(0.55f, 0.40f, 0.15f, 1f));
      winStyle = new GUIStyle(GUI.skin.window) {
        font = font, fontSize = sz + 2,
        padding = new RectOffset(10, 10, sz + 14, 10),
      };
      winStyle.normal.background = bgTex; winStyle.onNormal.background = bgTex;
      winStyle.normal.textColor = winStyle.onNormal.textColor = new Color(1f, 0.85f, 0.55f);
      labelStyle = new GUIStyle(GUI.skin.label) { font = font, fontSize = sz, wordWrap = false };
      labelStyle.normal.textColor = Color.white;
      smallStyle = new GUIStyle(labelStyle) { fontSize = sz - 2 };
      smallStyle.normal.textColor = new Color(0.7f, 0.7f, 0.7f);
      valueStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleRight };
      headStyle = new GUIStyle(labelStyle) { fontSize = sz + 1, fontStyle = FontStyle.Bold };
      headStyle.normal.textColor = new Color(1f, 0.8f, 0.4f);
      btnStyle = new GUIStyle(GUI.skin.button) { font = font, fontSize = sz, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 4, 4) };
      btnStyle.normal.background = rowTex;
      btnStyle.normal.textColor = Color.white;
      btnStyle.hover.textColor = new Color(1f, 0.9f, 0.6f);
      selBtnStyle = new GUIStyle(btnStyle);
      selBtnStyle.normal.background = selTex; selBtnStyle.hover.background = selTex;
      toggleStyle = new GUIStyle(GUI.skin.toggle) { font = font, fontSize = sz };
      toggleStyle.normal.textColor = toggleStyle.onNormal.textColor = Color.white;
    }

    private static Texture2D Tex(Color c) {
      // A 1×1 texture filled with one colour; Apply uploads the pixel.
      Texture2D t = new Texture2D(1, 1);
      t.SetPixel(0, 0, c);
      t.Apply();
      return t;
    }

    /// <summary>
    /// Scale maps a 1080-high virtual screen to the real one: 1440 gives 1.333, 720 gives 0.667,
    /// and anything below 540 stays at 0.5.
    /// </summary>
    private static float Scale { get { return Mathf.Max(0.5f, Screen.height / 1080f); } }

    public static void Draw() {
      // Styles are not built and nothing is drawn unless one of the windows is showing.
      if (!EditorOpen && !SkillsVisible() && !SpeedVisible()) return;
      BuildStyles();

      Matrix4x4 oldM = GUI.matrix;
      float sc = Scale;
      // All rects below are in virtual units: at 2560×1440, sc is 1.333 and the virtual screen is
      // 1920×1080.
      GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(sc, sc, 1f));
      float vw = Screen.width / sc;
      float vh = Screen.height / sc;

      if (EditorOpen) {
        Rect r = CraftingRect(sc, vw, vh);
        // Each window has its own constant id.
        Rect rr = GUILayout.Window(0x45514544, r, EditorWindow, "装備の編集 - " + stationName, winStyle);
        // ドラッグで広げた幅を覚え、次回もその幅で開く（上端・右端とも動かさない）
        if (rr.width > editorWidth + 0.5f) editorWidth = rr.width;
        Blocker.Cover(0, rr, sc);
      } else if (SkillsVisible() || SpeedVisible()) {
        // The speed page is 760 wide with the remembered height; the picker is 600 by 230.
        float w = speedOpen ? 760 : 600;
        float h = speedOpen ? skillWinHeight : 230f;
        // 画面下部の中央に出す
        float y = Mathf.Max(12f, vh - h - 30f);
        Rect r2 = new Rect((vw - w) / 2f, y, w, h);
        Rect rr2 = GUILayout.Window(0x45514545, r2, SkillWindow, speedOpen ? "武器種の調整" : "スキル", winStyle);
        // The height is remembered only for the speed page, only when it grows, and never beyond
        // vh - 40.
        if (speedOpen && rr2.height > skillWinHeight + 0.5f) skillWinHeight = Mathf.Min(rr2.height, vh - 40f);
        // 下のスキル画面へ操作が抜けないように、ゲーム操作を抑止する
        Blocker.Cover(1, rr2, sc);
      }
      // Restoring the matrix keeps later IMGUI drawing unscaled.
      GUI.matrix = oldM;
    }

    // 画面右端に置く（右起点で左に広がる・ドラッグで広げた幅を覚える）。
    // 上端・高さは製作パネルに合わせ、画面内に収める。
    private static Rect CraftingRect(float sc, float vw, float vh) {
      // w は覚えている幅。画面からはみ出さないように絞る。
      float w = Mathf.Min(editorWidth, vw - 24f);
      float y = 120f, h = 640f;   // 取得失敗時のフォールバック
      try {
        InventoryGui gui = InventoryGui.instance;
        if (gui != null && gui.m_crafting != null) {
          Vector3[] corners = new Vector3[4];
          gui.m_crafting.GetWorldCorners(corners);  // [0]左下 [2]右上
          Canvas canvas = gui.m_crafting.GetComponentInParent<Canvas>();
          // An overlay canvas needs a null camera for WorldToScreenPoint.
          Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
          Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
          Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
          // Screen points count upward from the bottom, so they are flipped to top-down and
          // divided by the scale: at scale 1, height 1080 and hi.y 960, the top is 120.
          float top = (Screen.height - hi.y) / sc;
          float height = (hi.y - lo.y) / sc;
          // The panel's measurements are used only when it is taller than 100 virtual units.
          if (height > 100f) { y = top; h = height; }
        }
      } catch { }
      // The window is at least 640 tall.
      h = Mathf.Max(h, 640f);
      // The top is clamped so the window fits: with vh 1080 and h 640 the upper limit is 428, so y
      // 120 stays at 120 and h stays 640.
      y = Mathf.Clamp(y, 12f, Mathf.Max(12f, vh - h - 12f));
      h = Mathf.Min(h, vh - y - 12f);
      // The right edge sits 12 units from the screen edge, so a wider window extends to the left.
      return new Rect(vw - w - 12f, y, w, h);
    }

    private static void EditorWindow(int id) {
      GUILayout.BeginHorizontal();
      // left: item list
      GUILayout.BeginVertical(GUILayout.Width(250));
      GUILayout.Label("アイテム", headStyle);
      listScroll = GUILayout.BeginScrollView(listScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
      if (stationItems.Count == 0) GUILayout.Label("この施設で作れる装備はありません", smallStyle);
      foreach (string n in stationItems) {
        var sh = StatStore.GetShared(n);
        // " *" marks items with any stored override.
        string disp = Localization.instance.Localize(sh.m_name) + (StatStore.HasAnyOverride(n) ? " *" : string.Empty);
        if (GUILayout.Button(disp, n == selectedItem ? selBtnStyle : btnStyle)) selectedItem = n;
      }
      GUILayout.EndScrollView();
      GUILayout.EndVertical();

      GUILayout.Space(8);
      // right: stats
      GUILayout.BeginVertical();
      // Stats are drawn only when the selected item still has shared data.
      if (selectedItem != null && StatStore.GetShared(selectedItem) != null) {
        DrawStats(selectedItem);
      }
      GUILayout.FlexibleSpace();
      // refresh / reset / close buttons
      GUILayout.BeginHorizontal();
      // The confirmation shows for three seconds after RefreshNow sets refreshMsgTime.
      GUILayout.Label(refreshMsgTime > Time.unscaledTime ? "更新しました (保存・装備中の効果を再計算)" : "* = 編集済み", smallStyle);
      GUILayout.FlexibleSpace();
      if (GUILayout.Button("更新する", selBtnStyle, GUILayout.Width(110))) RefreshNow();
      if (selectedItem != null && GUILayout.Button("この装備をリセット", btnStyle, GUILayout.Width(170))) {
        // Resetting is followed by RefreshNow so the change is saved and equipped effects are
        // recalculated.
        StatStore.ResetAll(selectedItem);
        RefreshNow();
      }
      if (GUILayout.Button("製作に戻る", btnStyle, GUILayout.Width(120))) CloseEditor();
      GUILayout.EndHorizontal();
      GUILayout.EndVertical();
      GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Both flags are static, so they carry over between items and openings for the session.
    /// </summary>
    private static bool ShowAllDamage;         // 0 のダメージ種類も表示（属性の追加用）
    private static bool ShowAllStamina;        // スタミナ補正をすべて表示（回避・走行の追加用）

    private static void DrawStats(string name) {
      var sh = StatStore.GetShared(name);
      GUILayout.Label(Localization.instance.Localize(sh.m_name) + "   (" + name + ")", headStyle);
      statScroll = GUILayout.BeginScrollView(statScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
      string lastGroup = null;
      // A group header is printed whenever a row's group differs from the previous row's.
      foreach (StatDef d in Stats.All) {
        if (!d.Applies(sh)) continue;
        float orig; StatStore.TryGetOriginal(name, d.Key, out orig);
        float cur = d.Get(sh);
        // 元が 0 のダメージ/スタミナ補正は、編集済みか全表示のときだけ出す
        // レベル毎の追加ダメージは、対応する基本ダメージがあれば出す
        if (d.Key.StartsWith("dmgLv.") && orig == 0f && !StatStore.IsOverridden(name, d.Key) && !ShowAllDamage) {
          var bd = Stats.Find("dmg." + d.Key.Substring(6));
          float bo; StatStore.TryGetOriginal(name, bd.Key, out bo);
          if (bo <= 0f && bd.Get(sh) <= 0f) continue;
        }
        // Unlike stamina rows, a plain damage row with zero original is hidden even when its
        // current value is non-zero, unless it is overridden or ShowAllDamage is on.
        if (d.Key.StartsWith("dmg.") && orig == 0f && !StatStore.IsOverridden(name, d.Key) && !ShowAllDamage) continue;
        if (d.NeedsDurability && !sh.m_useDurability) continue;
        // Stamina rows are hidden only when both original and current values are zero.
        if (d.Key.StartsWith("staminaMod.") && orig == 0f && cur == 0f && !StatStore.IsOverridden(name, d.Key) && !ShowAllStamina) continue;
        if (d.Group != lastGroup) { lastGroup = d.Group; GUILayout.Space(6); GUILayout.Label("■ " + lastGroup, headStyle); }
        if (d.Toggle) DrawToggle(name, d, cur, orig);
        else DrawSlider(name, d, cur, orig);
      }
      GUILayout.Space(4);
      ShowAllDamage = GUILayout.Toggle(ShowAllDamage, " 0 のダメージ種類も表示 (属性の追加など)", toggleStyle);
      ShowAllStamina = GUILayout.Toggle(ShowAllStamina, " スタミナ補正をすべて表示 (回避・走行などの追加)", toggleStyle);
      if (Stats.IsArmor(sh) || Stats.IsShield(sh)) {   // 盾はブロック時に使う
        GUILayout.Space(6); GUILayout.Label("■ 耐性 (オン = 耐性あり)", headStyle);
        int col = 0;
        GUILayout.BeginHorizontal();
        for (int i = 0; i < Stats.ResistTypes.Length; i++) {
          HitData.DamageType dt = Stats.ResistTypes[i];
          // Toggling back to the original resistance removes the override instead of storing an
          // equal value, so the " *" mark disappears; other changes are stored as 1 or 0.
          bool hasResist = Stats.HasResist(sh.m_damageModifiers, dt);
          bool ovr = StatStore.IsOverridden(name, "res." + dt);
          bool v = GUILayout.Toggle(hasResist, " " + Stats.ResistLabels[i] + (ovr ? " *" : string.Empty), toggleStyle, GUILayout.Width(210));
          if (v != hasResist) {
            if (v == StatStore.OriginalResist(name, dt)) StatStore.Reset(name, "res." + dt);
            else StatStore.Set(name, "res." + dt, v ? 1f : 0f);
          }
          // After every second toggle the row is closed and a new one opened, so toggles come in
          // pairs; the EndHorizontal below closes the last row.
          if (++col % 2 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
        }
        GUILayout.EndHorizontal();
        if (Stats.IsArmor(sh)) {
          // Values above 0.5 count as on, with 0 as default when unset; turning it off removes the
          // override instead of storing 0.
          bool wv = StatStore.GetOverride(name, "wetproof", 0f) > 0.5f;
          bool nv = GUILayout.Toggle(wv, " 濡れ耐性 (装備中は「濡れ」状態にならない)", toggleStyle);
          if (nv != wv) { if (nv) StatStore.Set(name, "wetproof", 1f); else StatStore.Reset(name, "wetproof"); }
        }
        GUILayout.Label("※耐性は防具は装備中、盾はブロック時に効果があります。寒さ(冷気)耐性で寒さ・凍えを防げます。", smallStyle);
      }
      GUILayout.EndScrollView();
    }

    /// <summary>
    /// Unscaled time until the refresh message hides, so game time scaling does not affect it.
    /// </summary>
    private static float refreshMsgTime;

    // 保存済み編集値をメモリに展開し、装備中なら効果まで再計算する（更新ボタン）
    public static void RefreshNow() {
      try {
        // Cached edits are applied before saving, and both happen before the player is
        // recalculated.
        StatStore.ApplyAllCached();
        StatStore.SaveDirty();
        Player p = Player.m_localPlayer;
        if (p != null) {
          // 編集で最大耐久が下がった場合、現在値も上限に合わせる
          foreach (var it in p.GetInventory().GetAllItems())
            if (it != null && it.m_shared != null && it.m_shared.m_useDurability
                && it.m_durability > it.GetMaxDurability()) it.m_durability = it.GetMaxDurability();
          // Private player methods are called by reflection through Traverse; if anything throws,
          // a warning is logged and refreshMsgTime is not set.
          Traverse.Create(p).Method("UpdateModifiers").GetValue();
          Traverse.Create(p).Method("UpdateEquipmentStatusEffects").GetValue();
        }
        refreshMsgTime = Time.unscaledTime + 3f;
      } catch (System.Exception e) { SnS.Log.LogWarning("Refresh: " + e.Message); }
    }

    private static void DrawToggle(string name, StatDef d, float cur, float orig) {
      bool ovr = StatStore.IsOverridden(name, d.Key);
      // Values above 0.5 count as on.
      bool val = cur > 0.5f;
      GUILayout.BeginHorizontal();
      bool nv = GUILayout.Toggle(val, " " + Localization.instance.Localize(d.Label) + (ovr ? " *" : string.Empty), toggleStyle, GUILayout.Width(270));
      if (!string.IsNullOrEmpty(d.Note)) GUILayout.Label(d.Note, smallStyle);
      GUILayout.EndHorizontal();
      if (nv != val) {
        // Choosing the original value removes the override: with original 1, switching back on
        // calls Reset.
        if ((nv ? 1f : 0f) == orig) StatStore.Reset(name, d.Key);
        else StatStore.Set(name, d.Key, nv ? 1f : 0f);
        // 耐久を有効にしたら耐久値を満タンにする
        if (d.Key == "useDurability" && nv) StatStore.FillDurability(name);
      }
    }

    private static void DrawSlider(string name, StatDef d, float cur, float orig) {
      bool ovr = StatStore.IsOverridden(name, d.Key);
      // Unless FixedRange is set, the slider reaches three times the absolute original, rounded
      // up, when that is larger: with Max 100 and original 60 it ends at 180.
      float max = d.FixedRange ? d.Max : Mathf.Max(d.Max, Mathf.Ceil(Mathf.Abs(orig) * 3f));
      float min = d.Min;
      GUILayout.BeginHorizontal();
      GUILayout.BeginVertical(GUILayout.Width(270));
      GUILayout.Label(Localization.instance.Localize(d.Label) + (ovr ? " *" : string.Empty), labelStyle);
      if (!string.IsNullOrEmpty(d.Note)) GUILayout.Label(d.Note, smallStyle);
      GUILayout.EndVertical();
      // slider + nudge buttons
      float nv = GUILayout.HorizontalSlider(cur, min, max, GUILayout.MinWidth(140), GUILayout.ExpandWidth(true));
      // Snaps to Step once the slider has moved, so a stored value off the grid stays as it is.
      // For Step 0.5, a value of 3.26 becomes 3.5.
      if (d.Step > 0f && nv != cur) nv = Mathf.Round(nv / d.Step) * d.Step;
      GUILayout.Label(Fmt(d, nv), valueStyle, GUILayout.Width(70));
      GUILayout.Label("(元 " + Fmt(d, orig) + ")", smallStyle, GUILayout.Width(90));
      // The nudge buttons start from cur, not the slider value, and stay within min and max.
      if (GUILayout.Button("−", btnStyle, GUILayout.Width(28))) nv = Mathf.Max(min, cur - d.Step);
      if (GUILayout.Button("+", btnStyle, GUILayout.Width(28))) nv = Mathf.Min(max, cur + d.Step);
      GUI.enabled = ovr;
      // Reset re-enables the GUI and closes the horizontal group before returning, so layout calls
      // stay balanced and no Set follows.
      if (GUILayout.Button("戻す", btnStyle, GUILayout.Width(52))) { StatStore.Reset(name, d.Key); GUI.enabled = true; GUILayout.EndHorizontal(); return; }
      GUI.enabled = true;
      GUILayout.EndHorizontal();
      // Only changes larger than 0.0001 are written, so untouched rows never create overrides.
      if (Mathf.Abs(nv - cur) > 0.0001f) StatStore.Set(name, d.Key, nv);
    }

    private static string Fmt(StatDef d, float v) {
      // Percent values are scaled and signed: 0.15 shows as "+15%", -0.2 as "-20%", 0 as "0%".
      if (d.Percent) return (v * 100f).ToString("+0;-0;0") + "%";
      // Steps of 1 or more show whole numbers; otherwise up to two decimals, so 3.25 stays "3.25"
      // and 3.5 shows "3.5".
      return d.Step >= 1f ? v.ToString("0") : v.ToString("0.##");
    }

    // ------ skills ------
    private static Vector2 skillScroll;

    /// <summary>
    /// The localization key is "$skill_" plus the enum name in lower case.
    /// </summary>
    private static string SkillName(Skills.SkillType t) { return Localization.instance.Localize("$skill_" + t.ToString().ToLower()); }

    // スキル画面の下に出すパネル。
    //  1) 選択中のスキルを決定すると、その武器種の速度画面に切り替わる
    //  2) 速度画面では攻撃モーション速度と攻撃倍率の行、スキルレベルに応じた現在の適用率を表示する
    private static void SkillWindow(int id) {
      Skills.Skill sk = SelectedSkill();
      Player player = Player.m_localPlayer;
      if (!speedOpen) {
        string dispName = sk != null ? SkillName(sk.m_info.m_skill) : "(なし)";
        GUILayout.Label("選択中のスキル: " + dispName, labelStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label(skillMessage ?? string.Empty, smallStyle);
        GUILayout.FlexibleSpace();
        // The button is disabled without a selected skill, so sk is non-null inside the click
        // branch.
        GUI.enabled = sk != null;
        if (GUILayout.Button("決定", selBtnStyle, GUILayout.Width(90))) {
          // A skill gets a speed page only if SnS.AnimSpeed has a key for it.
          if (SnS.AnimSpeed.ContainsKey(sk.m_info.m_skill)) { speedSkill = sk.m_info.m_skill; speedOpen = true; skillMessage = null; }
          else skillMessage = "「" + dispName + "」には対応する武器種がありません。";
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        return;
      }

      GUILayout.Label(SkillName(speedSkill) + " の調整", headStyle);
      skillScroll = GUILayout.BeginScrollView(skillScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
      // Progress falls back to 1 when there is no player; SpeedRow uses it for its "now" preview.
      float prog = player != null ? Combat.SkillProgress(player, speedSkill) : 1f;
      GUILayout.Label("■ 攻撃モーション速度", headStyle);
      GUILayout.Label("編集した速度はスキル" + SnS.SkillSpeedCap.Value.ToString("0") + "で最大まで適用されます（スキル0では×1.00）。現在の適用率: " + (prog * 100f).ToString("0") + "%", smallStyle);
      // 両手武器を分けるスキルは、片手と両手それぞれに速度と倍率の行を出す。
      string[] hands = System.Array.IndexOf(SnS.SplitTwoHanded, speedSkill) >= 0 ? new[] { "片手 ", "両手 " } : new[] { string.Empty };
      for (int i = 0; i < hands.Length; i++) {
        // i == 1 selects the two-handed entry, and the last argument selects the secondary attack.
        SpeedRow(hands[i] + "通常攻撃", Combat.SpeedEntry(speedSkill, i == 1, false), prog);
        SpeedRow(hands[i] + "副次攻撃", Combat.SpeedEntry(speedSkill, i == 1, true), prog);
      }
      GUILayout.Label("■ 攻撃倍率", headStyle);
      for (int i = 0; i < hands.Length; i++) {
        string group = Motion.Group(speedSkill, i == 1);
        // Each group lists only the definitions that Motion.Has reports for it.
        foreach (MotionDef d in Motion.Defs) if (Motion.Has(group, d)) MotionRow(hands[i] + d.Label, group, d);
      }
      GUILayout.EndScrollView();

      GUILayout.BeginHorizontal();
      GUILayout.FlexibleSpace();
      // Closing returns the panel to the picker page.
      if (GUILayout.Button("閉じる", btnStyle, GUILayout.Width(90))) speedOpen = false;
      GUILayout.EndHorizontal();
    }

    private static void SpeedRow(string label, ConfigEntry<float> entry, float prog) {
      // Skills without a config entry for this attack get no row.
      if (entry == null) return;
      GUILayout.BeginHorizontal();
      GUILayout.Label(label, labelStyle, GUILayout.Width(220));
      float cur = entry.Value;
      float nv = GUILayout.HorizontalSlider(cur, 0.25f, 3.0f, GUILayout.ExpandWidth(true));
      // Dragging snaps to steps of 0.05, so 1.23 becomes 1.25.
      if (nv != cur) nv = Mathf.Round(nv * 20f) / 20f;
      GUILayout.Label("×" + nv.ToString("0.00"), valueStyle, GUILayout.Width(64));
      // The preview applies Combat.SpeedAt to the new value at the current skill progress.
      GUILayout.Label("(今 ×" + Combat.SpeedAt(nv, prog).ToString("0.00") + ")", smallStyle, GUILayout.Width(84));
      if (GUILayout.Button("−", btnStyle, GUILayout.Width(28))) nv = Mathf.Max(0.25f, cur - 0.05f);
      if (GUILayout.Button("+", btnStyle, GUILayout.Width(28))) nv = Mathf.Min(3.0f, cur + 0.05f);
      // Reset sets the multiplier back to 1.
      if (GUILayout.Button("戻す", btnStyle, GUILayout.Width(52))) nv = 1f;
      GUILayout.EndHorizontal();
      // The config entry is written only when the value changes by more than 0.0001.
      if (Mathf.Abs(nv - cur) > 0.0001f) entry.Value = nv;
    }

    // 武器種 (group) ごとの攻撃倍率の行。Min..Max を Step 刻みで動かし、変えたときだけ書く。
    private static void MotionRow(string label, string group, MotionDef d) {
      bool ovr = Motion.IsOverridden(group, d);
      float cur = Motion.Current(group, d);
      GUILayout.BeginHorizontal();
      GUILayout.Label(label + (ovr ? " *" : string.Empty), labelStyle, GUILayout.Width(220));
      float nv = GUILayout.HorizontalSlider(cur, d.Min, d.Max, GUILayout.ExpandWidth(true));
      // Dragging snaps to Step, so with Step 0.1 a value of 1.26 becomes 1.3.
      if (nv != cur) nv = Mathf.Round(nv / d.Step) * d.Step;
      GUILayout.Label("×" + nv.ToString("0.00"), valueStyle, GUILayout.Width(64));
      if (GUILayout.Button("−", btnStyle, GUILayout.Width(28))) nv = Mathf.Max(d.Min, cur - d.Step);
      if (GUILayout.Button("+", btnStyle, GUILayout.Width(28))) nv = Mathf.Min(d.Max, cur + d.Step);
      GUI.enabled = ovr;
      // The reset click is read here but applied after EndHorizontal, so no early return is
      // needed, and it takes priority over slider or button changes in the same frame.
      bool reset = GUILayout.Button("戻す", btnStyle, GUILayout.Width(52));
      GUI.enabled = true;
      GUILayout.EndHorizontal();
      if (reset) Motion.Reset(group, d);
      else if (Mathf.Abs(nv - cur) > 0.0001f) Motion.Set(group, d, nv);
    }
  }
}
