/*
 * Shades the chart behind candles that fall in the London and New York trading sessions, each in
 * its own translucent colour, and can label each shaded stretch near the bottom. Nothing is
 * computed per bar. On every draw, OnRender walks the visible candles and treats each candle time
 * as UTC. It converts that time into the session's zone and merges each run of consecutive
 * in-session candles into one rectangle. Session times are editable strings, with a default used
 * when a string fails to parse. Both zones are looked up once, when the type loads.
 */
namespace EvdeTix.Sitzungen;

using System;
using System.ComponentModel;
using System.Drawing;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;

[DisplayName("EvdeTix Sitzungen (London, New York)")]
[Category("Order Flow")]
public class Sitzungen : Indicator
{
    private readonly RenderFont _schrift = new("Segoe UI", 16, FontStyle.Regular);

    [DisplayName("1. London zeigen")]
    public bool LondonZeigen { get; set; } = true;

    [DisplayName("2. London von (Ortszeit London)")]
    public string LondonVon { get; set; } = "08:00";

    [DisplayName("3. London bis (Ortszeit London)")]
    public string LondonBis { get; set; } = "16:30";

    [DisplayName("4. New York zeigen")]
    public bool NewYorkZeigen { get; set; } = true;

    [DisplayName("5. New York von (Ortszeit New York)")]
    public string NewYorkVon { get; set; } = "09:30";

    [DisplayName("6. New York bis (Ortszeit New York)")]
    public string NewYorkBis { get; set; } = "16:00";

    [DisplayName("7. Deckkraft Schatten (1 bis 60)")]
    public int Deckkraft { get; set; } = 10;

    [DisplayName("8. Namen unten zeigen")]
    public bool NamenZeigen { get; set; } = true;

    [DisplayName("9. Namen erst ab (Pixel vom linken Rand, Platz für die Kästen)")]
    public int FreiLinks { get; set; } = 330;

    public Sitzungen() : base(true)
    {
        // The shading is drawn in the price panel, so the user may not move the indicator to
        // another panel.
        DenyToChangePanel = true;
        Panel = IndicatorDataProvider.CandlesPanel;

        // Die Standardlinie wird nicht gebraucht und deshalb verborgen.
        if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries ersteLinie)
        {
            ersteLinie.IsHidden = true;
            ersteLinie.ShowZeroValue = false;
        }

        EnableCustomDrawing = true;
        DrawAbovePrice = false;
        // Custom drawing plus this subscription is what makes OnRender run, since OnCalculate
        // produces nothing.
        SubscribeToDrawingEvents(DrawingLayouts.Final);
    }

    // Zuerst der Windows-Name der Zeitzone, sonst der IANA-Name, sonst UTC.
    private static readonly TimeZoneInfo ZoneLondon = Zone("GMT Standard Time", "Europe/London");
    private static readonly TimeZoneInfo ZoneNewYork = Zone("Eastern Standard Time", "America/New_York");

    private static TimeZoneInfo Zone(string windows, string iana)
    {
        // If neither the Windows nor the IANA id is found on the host, the session is evaluated in
        // UTC.
        try { return TimeZoneInfo.FindSystemTimeZoneById(windows); }
        catch (Exception) { try { return TimeZoneInfo.FindSystemTimeZoneById(iana); } catch (Exception) { return TimeZoneInfo.Utc; } }
    }

    private static TimeSpan Zeit(string s, TimeSpan ersatz)
        => TimeSpan.TryParse(s, out var t) ? t : ersatz;

    // Der Indikator soll nichts ausgeben; gezeichnet wird alles in OnRender.
    protected override void OnCalculate(int bar, decimal value)
    {
    }

    // Ist eine ATAS-Uhrzeit während einer Sitzung?
    // Montag bis Freitag, und nur in diesem Fenster.
    private static bool InSitzung(DateTime utc, TimeZoneInfo zone, TimeSpan von, TimeSpan bis)
    {
        // The weekday and time of day are taken in the session's local zone, so daylight saving
        // shifts are followed automatically.
        var ort = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

        if (ort.DayOfWeek == DayOfWeek.Saturday || ort.DayOfWeek == DayOfWeek.Sunday)
        {
            return false;
        }

        var uhrzeit = ort.TimeOfDay;
        // The window is half-open: with 08:00 to 16:30, a 16:30 candle is outside. A window whose
        // start is at or after its end matches no candle.
        return uhrzeit >= von && uhrzeit < bis;
    }

    protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
    {
        var ch = ChartInfo?.PriceChartContainer;
        // Without a chart container or loaded candles there is nothing to shade.
        if (ch == null || CurrentBar <= 0) return;

        var reg = ch.Region;
        // The opacity setting is clamped to 1..60 and read as a percentage of 255. For example, 10
        // gives alpha 25 and 60 gives 153. The label colour then uses alpha times six plus 60,
        // capped at 255, so 25 becomes 210.
        var kraft = Math.Max(1, Math.Min(60, Deckkraft)) * 255 / 100;

        if (LondonZeigen)
        {
            // A string that TimeSpan.TryParse rejects falls back to the default hours shown here.
            Zeichnen(ctx, ch, reg, ZoneLondon, Zeit(LondonVon, new TimeSpan(8, 0, 0)), Zeit(LondonBis, new TimeSpan(16, 30, 0)),
                Color.FromArgb(kraft, 90, 150, 255), "London", 30);
        }

        if (NewYorkZeigen)
        {
            Zeichnen(ctx, ch, reg, ZoneNewYork, Zeit(NewYorkVon, new TimeSpan(9, 30, 0)), Zeit(NewYorkBis, new TimeSpan(16, 0, 0)),
                Color.FromArgb(kraft, 255, 170, 60), "New York", 16);
        }
    }

    // Hinterlegt alle Kerzen derselben Sitzung mit derselben Farbe, Tag für
    // Tag. So sieht man später an jedem Tag, was die Sitzung dort gemacht hat.
    private void Zeichnen(RenderContext ctx, IChartContainer ch, Rectangle reg, TimeZoneInfo zone, TimeSpan von, TimeSpan bis, Color farbe, string name, int abstandUnten)
    {
        var erste = Math.Max(0, ch.FirstVisibleBarNumber);
        // The range stops at CurrentBar - 1 so that GetCandle is only asked for existing candles.
        var letzte = Math.Min(CurrentBar - 1, ch.LastVisibleBarNumber);

        // With BarsWidth 10, halb is 6. The rectangle then spans from 1 px left of the first bar's
        // x to 11 px right of the last bar's x, clipped to the region.
        var halb = (int)Math.Max(1, ch.BarsWidth / 2 + 1);

        // Namensschrift in einer kräftigeren Variante der Schattenfarbe.
        var namenFarbe = Color.FromArgb(Math.Min(255, farbe.A * 6 + 60), farbe.R, farbe.G, farbe.B);

        var lauf = -1; // Anfang der laufenden Sitzung, -1 wenn keine läuft

        // The loop runs one step past the last visible bar. That extra step counts as outside the
        // session without reading a candle, so a session still running at the right edge is closed
        // and drawn.
        for (var bar = erste; bar <= letzte + 1; bar++)
        {
            var inSitzung = bar <= letzte && InSitzung(GetCandle(bar).Time, zone, von, bis);

            if (inSitzung && lauf < 0) lauf = bar;

            if (!inSitzung && lauf >= 0)
            {
                var x1 = Math.Max(reg.Left, ch.GetXByBar(lauf, false) - halb + (int)(ch.BarsWidth / 2));
                var x2 = Math.Min(reg.Right, ch.GetXByBar(bar - 1, false) + halb + (int)(ch.BarsWidth / 2));

                if (x2 > x1)
                {
                    ctx.FillRectangle(farbe, new Rectangle(x1, reg.Top, x2 - x1, reg.Height));

                    // Der Name wird nur gezeichnet, wenn die Fläche breit genug ist
                    // und rechts vom freigehaltenen linken Rand beginnt.
                    if (NamenZeigen && x2 - x1 > 40 && x1 > reg.Left + FreiLinks)
                    {
                        // The two sessions use different bottom offsets (30 and 16) so their
                        // labels sit on separate lines.
                        ctx.DrawString(name, _schrift, namenFarbe, x1 + 4, reg.Bottom - abstandUnten);
                    }
                }

                // Resetting lets the next in-session candle start a new stretch, which gives one
                // rectangle per day.
                lauf = -1;
            }
        }
    }
}
