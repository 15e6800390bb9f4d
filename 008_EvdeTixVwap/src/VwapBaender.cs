/*
 * Computes a volume-weighted average price (VWAP) with bands at one, two and three standard
 * deviations, restarted each session, week, month or year, plus an optional line carrying the
 * previous period's final VWAP. For each bar, OnCalculate sums price times volume, volume and
 * price squared times volume, then adds them to the previous bar's totals unless NeuePeriode
 * reports a period boundary. The per-bar running totals and previous-period values live in two
 * lists indexed by bar, which OnRecalculate empties before a full recalculation. OnRender warns on
 * the chart when the loaded candles start too late to cover the current calendar period.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Media;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using Drawing = System.Drawing;

namespace EvdeTix.Vwap
{
    /// <summary>
    /// Sitzung relies on the platform's session detection, while the other three values are
    /// calendar boundaries.
    /// </summary>
    public enum VwapZeitraum { Sitzung, Woche, Monat, Jahr }

    [DisplayName("EvdeTix VWAP mit Bändern")]
    [Category("Order Flow")]
    public class VwapBaender : Indicator
    {
        /// <summary>
        /// Each setter calls RecalculateValues, so changing a setting rebuilds every bar and the
        /// list caches.
        /// </summary>
        private VwapZeitraum _zeitraum = VwapZeitraum.Woche;
        [DisplayName("1. Zeitraum")]
        public VwapZeitraum Zeitraum { get => _zeitraum; set { _zeitraum = value; RecalculateValues(); } }

        private bool _band3 = true;
        [DisplayName("2. Band mit 3 Standardabweichungen")]
        public bool Band3 { get => _band3; set { _band3 = value; RecalculateValues(); } }

        private bool _vorZeigen = false;
        [DisplayName("3. VWAP der Vorperiode zeigen")]
        public bool VorZeigen { get => _vorZeigen; set { _vorZeigen = value; RecalculateValues(); } }

        // Datenreihen
        private readonly RangeDataSeries _flaeche;
        private readonly ValueDataSeries _vwap, _o1, _u1, _o2, _u2, _o3, _u3, _vor;

        // Summen je Kerze, kumuliert innerhalb der Periode
        private readonly List<(decimal pv, decimal v, decimal pp)> _summe = new();
        /// <summary>
        /// For each bar, holds the last VWAP of the period before the bar's own, carried forward
        /// unchanged through the period.
        /// </summary>
        private readonly List<decimal> _vorwert = new();

        private static readonly Drawing.Color Weiss = Drawing.Color.FromArgb(225, 225, 225);
        private static readonly Drawing.Color Tuerkis = Drawing.Color.FromArgb(38, 166, 154);

        public VwapBaender() : base(true)
        {
            _flaeche = new RangeDataSeries("flaeche1", "Fläche ±1 SD")
            {
                RangeColor = System.Windows.Media.Color.FromArgb(45, 200, 210, 210),
                DrawAbovePrice = false
            };
            // ShowZeroValue is false, so a zero written to a series hides that point; OnCalculate
            // uses this to switch off band 3 and the previous-period line.
            _vwap = new ValueDataSeries("VWAP") { RenderColor = Drawing.Color.FromArgb(215, 215, 215), Width = 3, ShowZeroValue = false };
            _o1 = new ValueDataSeries("+1 SD") { RenderColor = Drawing.Color.FromArgb(90, 200, 210, 210), Width = 1, ShowZeroValue = false, VisualType = VisualMode.Dash };
            _u1 = new ValueDataSeries("−1 SD") { RenderColor = Drawing.Color.FromArgb(90, 200, 210, 210), Width = 1, ShowZeroValue = false, VisualType = VisualMode.Dash };
            _o2 = new ValueDataSeries("+2 SD") { RenderColor = Weiss, Width = 1, ShowZeroValue = false, LineDashStyle = LineDashStyle.Dot };
            _u2 = new ValueDataSeries("−2 SD") { RenderColor = Weiss, Width = 1, ShowZeroValue = false, LineDashStyle = LineDashStyle.Dot };
            _o3 = new ValueDataSeries("+3 SD") { RenderColor = Tuerkis, Width = 1, ShowZeroValue = false, LineDashStyle = LineDashStyle.Dot };
            _u3 = new ValueDataSeries("−3 SD") { RenderColor = Tuerkis, Width = 1, ShowZeroValue = false, LineDashStyle = LineDashStyle.Dot };
            _vor = new ValueDataSeries("VWAP Vorperiode") { RenderColor = Drawing.Color.FromArgb(160, 215, 215, 215), Width = 1, ShowZeroValue = false, VisualType = VisualMode.Dot };

            DenyToChangePanel = true;
            Panel = "Chart";
            DataSeries[0] = _vwap;
            DataSeries.Add(_flaeche);
            DataSeries.Add(_o1); DataSeries.Add(_u1);
            DataSeries.Add(_o2); DataSeries.Add(_u2);
            DataSeries.Add(_o3); DataSeries.Add(_u3);
            DataSeries.Add(_vor);

            // Farbe der Reihen aus RenderColor übernehmen, samt Alphawert
            foreach (var ds in new[] { _vwap, _o1, _u1, _o2, _u2, _o3, _u3, _vor })
                ds.Color = System.Windows.Media.Color.FromArgb(ds.RenderColor.A, ds.RenderColor.R, ds.RenderColor.G, ds.RenderColor.B);

            EnableCustomDrawing = true;
            // Custom drawing must be enabled and the Final layout subscribed, or OnRender is not
            // called for the warning box.
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        /// <summary>Erster Kerzen-Zeitstempel des laufenden Zeitraums.</summary>
        private DateTime PeriodenStart(DateTime t) => _zeitraum switch
        {
            VwapZeitraum.Woche => t.Date.AddDays(-(((int)t.DayOfWeek + 6) % 7)),   // Montag 0 Uhr
            VwapZeitraum.Monat => new DateTime(t.Year, t.Month, 1),
            _ => new DateTime(t.Year, 1, 1),
        };

        // Warnhinweis, wenn die geladenen Kerzen den laufenden Zeitraum nicht ganz abdecken
        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            // Sessions have no calendar start to check against, and at least two bars are needed.
            if (_zeitraum == VwapZeitraum.Sitzung || CurrentBar < 2 || ChartInfo?.PriceChartContainer == null)
                return;

            var erste = GetCandle(0).Time;                       // ältester geladener Kerzenzeitstempel
            var letzte = GetCandle(CurrentBar - 1).Time;
            // PeriodenStart shifts a week back to Monday: on a Wednesday, (3 + 6) % 7 = 2 days
            // back; on a Sunday, 6 days. No warning is drawn if the first loaded candle is at most
            // two hours after that start.
            var gebrauchtAb = PeriodenStart(letzte);

            // zwei Stunden Toleranz
            if (erste <= gebrauchtAb.AddHours(2))
                return;

            var name = _zeitraum == VwapZeitraum.Woche ? "Woche" : _zeitraum == VwapZeitraum.Monat ? "Monat" : "Jahr";
            var text = $"VWAP {name} stimmt nicht: Kerzen erst ab {erste:dd.MM.}, gebraucht ab {gebrauchtAb:dd.MM.yyyy}. Im Chart mehr Tage laden.";

            var panel = ChartInfo.PriceChartContainer.Region;    // Rendering-Rechteck
            // The 12 pixels of padding give 6 on each side, matching the text's offset of box.Left
            // + 6.
            var b = ctx.MeasureString(text, _warnSchrift).Width + 12;
            var box = new Drawing.Rectangle(panel.Left + 8, panel.Top + 8, b, 22);

            ctx.FillRectangle(Drawing.Color.FromArgb(230, 60, 30, 0), box);
            ctx.DrawRectangle(new RenderPen(Drawing.Color.Orange, 1), box);
            ctx.DrawString(text, _warnSchrift, Drawing.Color.Orange, box.Left + 6, box.Top + 3);
        }

        private readonly RenderFont _warnSchrift = new RenderFont("Arial", 10, Drawing.FontStyle.Bold);

        protected override void OnRecalculate()
        {
            // Both lists are indexed by bar, so they must start empty before bars are recalculated
            // from 0.
            _summe.Clear();
            _vorwert.Clear();
        }

        private bool NeuePeriode(int bar)
        {
            // The first bar always opens a period, so the totals start from zero there.
            if (bar == 0) return true;
            switch (_zeitraum)
            {
                case VwapZeitraum.Sitzung:
                    return IsNewSession(bar);
                case VwapZeitraum.Woche:
                    {
                        var a = GetCandle(bar - 1).Time;
                        var b = GetCandle(bar).Time;
                        // Comparing ISO week numbers handles weeks that span a year end; the
                        // seven-day test catches two candles that are far apart but carry the same
                        // week number in different years.
                        return ISOWeek.GetWeekOfYear(a) != ISOWeek.GetWeekOfYear(b)
                            || (b - a).TotalDays >= 7;
                    }
                case VwapZeitraum.Monat:
                    {
                        var a = GetCandle(bar - 1).Time;
                        var b = GetCandle(bar).Time;
                        // The year is compared as well, so January of one year and January of the
                        // next still count as a new period.
                        return a.Month != b.Month || a.Year != b.Year;
                    }
                default:
                    {
                        var a = GetCandle(bar - 1).Time;
                        var b = GetCandle(bar).Time;
                        return a.Year != b.Year;
                    }
            }
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            var candle = GetCandle(bar);
            if (candle == null) return;

            // Volumen je Preisstufe, daraus PV, V, P²V der Kerze aufsummieren
            decimal pv = 0, v = 0, pp = 0;
            var levels = candle.GetAllPriceLevels();
            if (levels != null)
            {
                foreach (var pl in levels)
                {
                    // pv gives the volume-weighted mean and pp the weighted mean of squares, from
                    // which the variance is derived.
                    pv += pl.Price * pl.Volume;
                    pp += pl.Price * pl.Price * pl.Volume;
                    v += pl.Volume;
                }
            }
            // falls kein Volumen je Stufe vorliegt, mit dem typischen Preis und dem Gesamtvolumen rechnen
            if (v <= 0 && candle.Volume > 0)
            {
                // Used when the candle has no volume per price level. With High 102, Low 98 and
                // Close 101, the typical price is 301 / 3 ≈ 100.33, and the whole volume is
                // assigned to it.
                var typ = (candle.High + candle.Low + candle.Close) / 3m;
                pv = typ * candle.Volume;
                pp = typ * typ * candle.Volume;
                v = candle.Volume;
            }

            var neu = NeuePeriode(bar);
            // Ending every line at the previous bar keeps the chart from joining the last value of
            // the old period to the first of the new one.
            if (neu && bar > 0)
                foreach (var ds in new[] { _vwap, _o1, _u1, _o2, _u2, _o3, _u3, _vor })
                    ds.SetPointOfEndLine(bar - 1);

            // Totals restart at a period boundary, or when the list holds fewer entries than bar.
            var vorher = (neu || bar == 0 || _summe.Count < bar)
                ? (pv: 0m, v: 0m, pp: 0m)
                : _summe[bar - 1];
            var aktuell = (pv: vorher.pv + pv, v: vorher.v + v, pp: vorher.pp + pp);
            // On a new period, the previous bar's VWAP becomes the reference; inside a period, the
            // stored value is carried forward. In the first period it is 0, so nothing is drawn.
            var vorwert = bar == 0 ? 0m : (neu ? _vwap[bar - 1] : (_vorwert.Count >= bar ? _vorwert[bar - 1] : 0m));

            // A bar that is already stored, such as the live last bar being recalculated on each
            // update, is overwritten rather than appended, so that indices stay aligned with bars.
            if (_summe.Count > bar) { _summe[bar] = aktuell; _vorwert[bar] = vorwert; }
            else { _summe.Add(aktuell); _vorwert.Add(vorwert); }

            // Without volume there is no mean, and the series keep no value at this bar.
            if (aktuell.v <= 0) return;

            var vwap = aktuell.pv / aktuell.v;
            // Example: volume 10 at 100 and 10 at 102 gives a VWAP of 101; pp / v = (100000 +
            // 104040) / 20 = 10202, minus 101² = 10201, gives variance 1 and SD 1.
            var varianz = aktuell.pp / aktuell.v - vwap * vwap;
            // A variance at or below zero from decimal rounding gives SD 0; otherwise the square
            // root is taken through double.
            var sd = varianz > 0 ? (decimal)Math.Sqrt((double)varianz) : 0m;

            _vwap[bar] = vwap;
            _flaeche[bar].Upper = vwap + sd;
            _flaeche[bar].Lower = vwap - sd;
            _o1[bar] = vwap + sd;             _u1[bar] = vwap - sd;
            _o2[bar] = vwap + 2 * sd;         _u2[bar] = vwap - 2 * sd;
            // A zero value hides band 3 when it is switched off, because ShowZeroValue is false.
            _o3[bar] = _band3 ? vwap + 3 * sd : 0m;
            _u3[bar] = _band3 ? vwap - 3 * sd : 0m;
            _vor[bar] = _vorZeigen ? vorwert : 0m;
        }
    }
}
