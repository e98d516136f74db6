// Stand-in for the Unity engine's immediate-mode GUI (namespace UnityEngine): a plain renderer
// that prints labels and window titles to standard output. Controls hand back the value they are
// given; a button is pressed, or a window dragged, only when the host sets GUI.click or
// GUI.dragX and dragY.
using System;

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color yellow
        {
            get { return new Color(1, 1, 0, 1); }
        }
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public bool stretchWidth;
        public GUIStyleState normal = new GUIStyleState();
        public FontStyle fontStyle;
        public int fontSize;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            stretchWidth = other.stretchWidth;
            normal.textColor = other.normal.textColor;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// The text of the button the player clicks: the next button drawn with it is pressed.
        /// </summary>
        public static string click;

        /// <summary>
        /// How far the player drags the next window that calls DragWindow.
        /// </summary>
        public static float dragX, dragY;

        internal static bool dragged;

        public static bool Button(Rect position, string text)
        {
            if (text != click)
                return false;
            click = null;
            return true;
        }

        public static bool RepeatButton(Rect position, string text)
        {
            return false;
        }

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
        {
            return value;
        }

        public static int Toolbar(Rect position, int selected, string[] texts)
        {
            return selected;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            return value;
        }

        public static string TextField(Rect position, string text)
        {
            return text;
        }

        public static void DragWindow(Rect position)
        {
            dragged = true;
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            Console.WriteLine("[" + text + "] at " + screenRect.x + ", " + screenRect.y);
            GUI.dragged = false;
            func(id);
            if (GUI.dragged)
            {
                screenRect.x += GUI.dragX;
                screenRect.y += GUI.dragY;
                GUI.dragX = GUI.dragY = 0;
            }
            return screenRect;
        }
    }
}
