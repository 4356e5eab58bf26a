// Engine stand-in (UnityEngine): the immediate-mode GUI calls made from OnGUI. A plain stand-in, not the engine: draws nothing, records the last label.
namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public static class GUI
    {
        /// <summary>Text of the last Label call (what a player would read on screen).</summary>
        public static string LastLabel;

        public static void Box(Rect position, GUIContent content) { }
        public static void Label(Rect position, string text) => LastLabel = text;
    }
}
