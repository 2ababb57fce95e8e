/*
 * Puts transparent, click-catching rectangles on a top-level overlay canvas over IMGUI panels, so
 * clicks on a panel do not reach the UI underneath. Each panel id has its own rectangle, created
 * on first use. Cover records the current frame on every call and moves the rectangle only during
 * Repaint. EndFrameCheck hides rectangles whose panel has not called Cover recently, so a panel
 * must call Cover on each frame it is shown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SmithAndSaga
{
    internal class SkillClickMarker : MonoBehaviour
    {
    }

    // GUI パネルの上に Screen Space Overlay の Canvas を置き、下の UI へのクリックを遮る。
    // 透明な Image でも raycastTarget を立てておけばクリックを受ける。
    internal static class Blocker
    {
        /// <summary>
        /// Created lazily on first use and kept across scene loads; sorting order 32000 puts it
        /// above most canvases.
        /// </summary>
        private static GameObject root;
        private static readonly Dictionary<int, RectTransform> areas = new Dictionary<int, RectTransform>();
        private static readonly Dictionary<int, int> lastFrame = new Dictionary<int, int>();

        private static RectTransform Area(int id)
        {
            if (root == null)
            {
                root = new GameObject("SmithAndSaga_ClickBlocker");
                UnityEngine.Object.DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32000;
                root.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            }

            RectTransform area;
            // A destroyed rectangle compares equal to null in Unity, so a new one is built in its
            // place.
            if (areas.TryGetValue(id, out area) && area != null)
            {
                return area;
            }

            var go = new GameObject("Blocker" + id);
            go.transform.SetParent(root.transform, false);
            var image = go.AddComponent<UnityEngine.UI.Image>();
            image.color = new Color(0, 0, 0, 0);
            image.raycastTarget = true;
            area = go.GetComponent<RectTransform>();
            // Anchor and pivot at the bottom-left make anchoredPosition a pixel offset from the
            // screen's bottom-left corner.
            area.anchorMin = area.anchorMax = Vector2.zero;
            area.pivot = Vector2.zero;
            areas[id] = area;
            return area;
        }

        // 呼ばれたフレームを記録し、位置と大きさは Repaint のときだけ反映する
        public static void Cover(int id, Rect r, float sc)
        {
            lastFrame[id] = Time.frameCount;

            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            var area = Area(id);
            area.gameObject.SetActive(true);
            // GUI y runs downward and canvas y runs upward: with r=(10,20,100,50), sc=2 and a
            // 1080-pixel screen, the position is (20, 940) and the size is (200, 100).
            area.anchoredPosition = new Vector2(r.x * sc, Screen.height - (r.y + r.height) * sc);
            area.sizeDelta = new Vector2(r.width * sc, r.height * sc);
        }

        // 出さなくなったパネルの箱が以前の位置で遮断し続けないよう、
        // 2 フレームより長く呼ばれなかった箱は無効化する
        public static void EndFrameCheck()
        {
            foreach (var pair in areas)
            {
                if (pair.Value == null || !pair.Value.gameObject.activeSelf) continue;
                int last;
                // A rectangle last covered at frame 100 stays visible through frame 102 and is
                // hidden from frame 103; one with no recorded frame is hidden at once.
                if (!lastFrame.TryGetValue(pair.Key, out last) || Time.frameCount - last > 2)
                {
                    pair.Value.gameObject.SetActive(false);
                }
            }
        }
    }
}
