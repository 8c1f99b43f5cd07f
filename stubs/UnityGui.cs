/*
 * Stand-in for Unity's IMGUI (a renderer is not rebuilt). It keeps, in order, the texts drawn in
 * the current frame in GUI.Drawn, so the host can print the screen and tests can read it. The host
 * clears Drawn before each OnGUI and puts a mouse click in GUI.Click: the first button whose text
 * contains it returns true.
 */
using System.Collections.Generic;

namespace UnityEngine;

public static class GUI
{
    public static readonly List<string> Drawn = new List<string>();

    public static string Click;

    public static Color color = Color.white;

    public static GUISkin skin { get; } = new GUISkin();

    public static void DrawTexture(Rect position, Texture image)
    {
    }

    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);

    internal static bool Button(string text)
    {
        Drawn.Add(text);
        if (Click == null || !text.Contains(Click))
        {
            return false;
        }
        Click = null;
        return true;
    }
}

public static class GUILayout
{
    public static void BeginArea(Rect screenRect)
    {
    }

    public static void EndArea()
    {
    }

    public static void Space(float pixels)
    {
    }

    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Drawn.Add(text);

    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);

    public static GUILayoutOption Height(float height) => new GUILayoutOption();

    /// <summary>Draws the scroll offset as a line of its own, since nothing is rendered.</summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
    {
        GUI.Drawn.Add($"<scroll {scrollPosition.y:F0}>");
        return scrollPosition;
    }

    public static void EndScrollView()
    {
    }
}

public class GUILayoutOption
{
}

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        richText = other.richText;
    }

    public int fontSize;
    public FontStyle fontStyle;
    public bool richText;
    public GUIStyleState normal { get; } = new GUIStyleState();
    public GUIStyleState hover { get; } = new GUIStyleState();
}

public class GUISkin
{
    public GUIStyle label { get; } = new GUIStyle();
}

public class Texture
{
}

public class Texture2D : Texture
{
    public static Texture2D whiteTexture { get; } = new Texture2D();
}
