// Stand-in for the engine (UnityEngine): the texture base, holding real pixels (row 0 is the bottom row).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3
    }

    public enum FilterMode
    {
        Trilinear = 2
    }

    public class Texture : Object
    {
        internal int W, H;
        internal Color[] Pixels;

        internal Texture(int width, int height) => SetSize(width, height);

        public virtual int width => W;
        public virtual int height => H;
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        internal void SetSize(int width, int height)
        {
            W = width;
            H = height;
            Pixels = new Color[width * height];
        }
    }
}
