// Stand-in of Eto.Drawing over Windows Forms for running the plug-in on Mono.
namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }

        public int Height { get; set; }
    }

    public struct Color
    {
        private readonly int _argb;

        private Color(int argb)
        {
            _argb = argb;
        }

        internal static Color FromSd(System.Drawing.Color color) => new Color(color.ToArgb());

        internal System.Drawing.Color ToSd() => System.Drawing.Color.FromArgb(_argb);
    }

    public static class Colors
    {
        public static Color LightGoldenrodYellow => Color.FromSd(System.Drawing.Color.LightGoldenrodYellow);
    }

    /// <summary>
    /// One value for all sides here; Eto's Padding also has separate Left, Top, Right and Bottom.
    /// </summary>
    public struct Padding
    {
        public Padding(int all)
        {
            All = all;
        }

        internal int All { get; }

        public static implicit operator Padding(int all) => new Padding(all);

        internal System.Windows.Forms.Padding ToSwf() => new System.Windows.Forms.Padding(All);
    }
}
