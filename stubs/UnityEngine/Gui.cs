// Stand-in for the Unity engine's immediate-mode GUI and textures (GUI, Event, Rect, Screen, Texture2D,
// Color, Color32 and their enums). Nothing is rendered: GUI.DrawTexture records what was drawn, with the
// colour it was tinted with, in Engine.Drawn.
namespace UnityEngine
{
    public enum EventType { Repaint }
    public enum ScaleMode { StretchToFill }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { m_pixels = (Color32[])colors.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>The stand-in's: the uploaded pixel, for the host to read what was drawn.</summary>
        public Color32 Uploaded(int x, int y) { return m_pixels[y * width + x]; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Engine.Drawn.Add(new Engine.Drawing { Rect = position, Texture = image, Color = color });
        }
    }
}
