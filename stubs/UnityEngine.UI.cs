// Stand-in for Unity UI, TextMeshPro, the event system and scene management, written for this
// project from what its code calls. Graphics keep their properties; nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public static class RectTransformUtility
    {
        // An overlay canvas lays its rectangles out in screen pixels, so no camera is needed.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera,
            out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object, whereas Unity also sends OnDeselect to the previous selection
        /// and OnSelect to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new(0, 0, 1, 1);
    }

    public sealed class Mask : EventSystems.UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public sealed class GraphicRaycaster : EventSystems.UIBehaviour { }

    public class Shadow : EventSystems.UIBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public sealed class Outline : Shadow { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, Scene> activeSceneChanged;

        // Host side: the active scene changes, as a scene load does.
        public static void SetActiveScene(Scene scene)
        {
            Scene old = active;
            active = scene;
            activeSceneChanged?.Invoke(old, scene);
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, MidlineLeft }
    public enum TextOverflowModes { Ellipsis }

    public sealed class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text;
        public TMP_FontAsset font;
        public bool richText = true, enableAutoSizing;
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
