// Stand-in des ATAS-Renderers (OFT.Rendering.*) und der einen WPF-Farbe, die die Host-API übergibt.
// Es wird nichts gemalt: jeder Aufruf wird als eine Textzeile festgehalten (Aufruf, Farbe, Koordinaten, Text).
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using OFT.Rendering.Tools;

namespace OFT.Rendering.Context
{
    /// <summary>Ein festgehaltener Zeichenaufruf.</summary>
    internal sealed record Zeichnung(string Aufruf, Color Farbe, int[] Punkte, string Text, string Stift)
    {
        public override string ToString() =>
            $"{Aufruf} {RenderContext.Farbname(Farbe)}{Stift} {string.Join(" ", Punkte)}" + (Text == null ? "" : $" \"{Text}\"");
    }

    public class RenderContext
    {
        internal readonly List<Zeichnung> Aufrufe = new();

        internal static string Farbname(Color c) => c.IsNamedColor ? c.Name : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        private static string Stift(RenderPen p) => $"/{p.Width:0.#}/{p.DashStyle}";

        public void FillRectangle(Color farbe, Rectangle r) =>
            Aufrufe.Add(new("FillRectangle", farbe, new[] { r.X, r.Y, r.Width, r.Height }, null, ""));

        public void DrawRectangle(RenderPen stift, Rectangle r) =>
            Aufrufe.Add(new("DrawRectangle", stift.Color, new[] { r.X, r.Y, r.Width, r.Height }, null, Stift(stift)));

        public void DrawLine(RenderPen stift, int x1, int y1, int x2, int y2) =>
            Aufrufe.Add(new("DrawLine", stift.Color, new[] { x1, y1, x2, y2 }, null, Stift(stift)));

        public void DrawString(string text, RenderFont schrift, Color farbe, int x, int y) =>
            Aufrufe.Add(new("DrawString", farbe, new[] { x, y }, text, ""));

        public void FillPolygon(Color farbe, Point[] punkte) =>
            Aufrufe.Add(new("FillPolygon", farbe, punkte.SelectMany(p => new[] { p.X, p.Y }).ToArray(), null, ""));

        /// <summary>Schätzung aus Schriftgröße und Textlänge (kein echtes Font-Rendering).</summary>
        public Size MeasureString(string text, RenderFont schrift) =>
            new((int)System.Math.Ceiling((text ?? "").Length * schrift.Size * 0.55f), (int)System.Math.Ceiling(schrift.Size * 1.4f));
    }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        internal readonly float Size;

        /// <summary>
        /// The font name and style are ignored and only the size is kept, so bold and regular text
        /// measure the same. The ATAS font uses all three.
        /// </summary>
        public RenderFont(string name, float size, FontStyle style = FontStyle.Regular) => Size = size;
    }

    public class RenderPen
    {
        internal readonly Color Color;
        internal readonly float Width;
        internal readonly DashStyle DashStyle;

        public RenderPen(Color color, float width, DashStyle style = DashStyle.Solid)
        {
            Color = color;
            Width = width;
            DashStyle = style;
        }
    }
}

namespace OFT.Rendering.Settings
{
    public enum LineDashStyle { Dot }
}

namespace System.Windows.Media
{
    /// <summary>Die eine WPF-Struktur der Host-API (Farbe der Datenreihen); WPF selbst läuft hier nicht.</summary>
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}
