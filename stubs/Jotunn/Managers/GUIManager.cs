// Stand-in for the library's GUI helper: the canvas custom windows go on, the game's look (fonts, colors) and
// factories for wood panels, texts, buttons and scroll views, built as plain object trees.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GameObject _customGUIFront;

        public static GUIManager Instance { get; } = new GUIManager();

        // The front canvas exists whenever there is a GUI to show.
        public static GameObject CustomGUIFront => _customGUIFront != null ? _customGUIFront : _customGUIFront = new GameObject("CustomGUIFront");

        public Font AveriaSerifBold;
        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.988f, 0.792f, 0.573f, 1f);
        public ColorBlock ValheimScrollbarHandleColorBlock;

        // This process always has a display.
        public static bool IsHeadless()
        {
            // Jotunn instead checks whether the graphics device is null.
            return false;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // Anchors, position, size and draggable are ignored, where Jotunn sizes the panel,
            // gives it the wood sprite and makes it draggable.
            var panel = new GameObject("Woodpanel");
            panel.AddComponent<RectTransform>();
            panel.AddComponent<Image>();
            panel.transform.SetParent(parent, false);
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int size, Color color, bool addOutline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var go = new GameObject("Text");
            go.AddComponent<RectTransform>();
            // Of the styling, only text and color are applied; font, size and outline are ignored.
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.color = color;
            go.transform.SetParent(parent, false);
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = new GameObject(text);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            go.transform.SetParent(parent, false);
            var label = new GameObject("Text");
            label.AddComponent<RectTransform>();
            label.AddComponent<Text>().text = text;
            label.transform.SetParent(go.transform, false);
            return go;
        }

        // A root holding "Scroll View/Viewport/Content"; entries go under Content.
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
            float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor,
            float width, float height)
        {
            var root = new GameObject("ScrollView");
            root.AddComponent<RectTransform>();
            root.transform.SetParent(parent, false);
            Transform at = root.transform;
            foreach (string name in new[] { "Scroll View", "Viewport", "Content" })
            {
                var child = new GameObject(name);
                child.AddComponent<RectTransform>();
                child.transform.SetParent(at, false);
                at = child.transform;
            }
            return root;
        }
    }
}
