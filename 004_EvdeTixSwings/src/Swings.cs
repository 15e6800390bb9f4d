/*
 * Finds zigzag swing highs and lows on the price chart and labels each with its structure, volume
 * and delta. OnCalculate passes each finished candle once, in order, to Schritt. Schritt keeps a
 * running ATR and the extreme of the swing still in progress, and calls Setze when price turns
 * back by Umkehr(). Setze classifies the new point against the last point of the same side, sums
 * volume and delta since the previous point, and flags a structure break. OnRender copies this
 * shared state under the lock, extends the open extreme with the unprocessed candle, and draws
 * lines and labels for the visible bars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace EvdeTix.Swings
{
    /// <summary>
    /// Swing-Hochs und -Tiefs; ein Schwung gilt als beendet, wenn der Preis um ATR × Faktor
    /// (mindestens um die eingestellten Ticks) umkehrt.
    /// An jedem Schwung: Volumen und Delta seit dem vorigen Punkt.
    /// Markiert den Wechsel von LH zu HH bzw. von HL zu LL als Strukturbruch.
    /// </summary>
    [DisplayName("EvdeTix Swings")]
    [Category("Order Flow")]
    public class Swings : Indicator
    {
        /// <summary>
        /// The turn threshold is whichever is larger: this factor times the smoothed ATR, or
        /// MinTicks times the tick size.
        /// </summary>
        [DisplayName("1. Umkehr: ATR-Faktor")]
        public decimal AtrFaktor { get; set; } = 2.0m;

        [DisplayName("2. ATR-Länge (Kerzen)")]
        public int AtrLaenge { get; set; } = 14;

        [DisplayName("3. Umkehr mindestens (Ticks)")]
        public int MinTicks { get; set; } = 20;

        [DisplayName("4. Volumen und Delta je Swing zeigen")]
        public bool VolumenZeigen { get; set; } = true;

        [DisplayName("5. Strukturbruch markieren")]
        public bool BruchZeigen { get; set; } = true;

        /// <summary>
        /// One confirmed swing point. Art stays empty for the first high and the first low, because
        /// there is no earlier point of the same side to compare with.
        /// </summary>
        private sealed class Punkt
        {
            public int Bar;
            public decimal Preis;
            public bool Hoch;
            public decimal Volumen;
            public decimal Delta;
            public bool Bruch;
            public string Art = "";
        }

        /// <summary>
        /// Price and bar of the extreme of the swing not yet confirmed; _extremBar below zero means
        /// no candle has been processed yet.
        /// </summary>
        private decimal _extrem;
        private decimal _atr;
        private readonly object _lock = new object();
        private readonly List<Punkt> _punkte = new List<Punkt>();
        /// <summary>
        /// Last bar already passed to Schritt; OnRender uses it to tell whether the newest candle
        /// is already included.
        /// </summary>
        private int _bisBar = -1;
        private bool _aufwaerts = true;
        private int _extremBar = -1;
        private readonly RenderFont _schrift = new RenderFont("Arial", 9);
        private readonly RenderFont _fett = new RenderFont("Arial", 10, FontStyle.Bold);

        public Swings() : base(true)
        {
            DenyToChangePanel = true;
            Panel = "Chart";
            if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries ds)
            {
                ds.IsHidden = true;
                ds.ShowZeroValue = false;
            }
            EnableCustomDrawing = true;
            DrawAbovePrice = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        /// <summary>
        /// Resets the state so a replay starts from the first bar. _aufwaerts and _extrem need no
        /// reset because the first Schritt overwrites them when _extremBar is negative.
        /// </summary>
        protected override void OnRecalculate()
        {
            lock (_lock)
            {
                _punkte.Clear();
                _bisBar = -1;
                _extremBar = -1;
                _atr = 0;
            }
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            lock (_lock)
            {
                // Processes only up to bar - 1, so the candle still forming is never counted; a
                // call with bar 10 while _bisBar is 7 runs Schritt for bars 8 and 9.
                while (_bisBar < bar - 1)
                {
                    _bisBar++;
                    Schritt(_bisBar);
                }
            }
        }

        /// <summary>
        /// Example: MinTicks 20 with tick 0.25 gives 5, ATR 3 with factor 2 gives 6, so the result
        /// is 6. Without InstrumentInfo the tick is 0 and only the ATR part counts.
        /// </summary>
        private decimal Umkehr()
        {
            decimal tick = InstrumentInfo?.TickSize ?? 0;
            return Math.Max(MinTicks * tick, _atr * AtrFaktor);
        }

        private void Schritt(int bar)
        {
            var k = GetCandle(bar);
            if (k == null)
                return;
            // True range: the candle's range, widened by any gap to the previous close.
            var vorher = bar > 0 ? GetCandle(bar - 1) : null;
            decimal tr = vorher == null
                ? k.High - k.Low
                : Math.Max(k.High - k.Low, Math.Max(Math.Abs(k.High - vorher.Close), Math.Abs(k.Low - vorher.Close)));
            int n = Math.Max(1, AtrLaenge);
            // The first candle seeds the ATR with its true range; after that it is smoothed, e.g.
            // n 14, ATR 2, tr 4.8 gives (2·13 + 4.8) / 14 = 2.2.
            _atr = _atr == 0 ? tr : (_atr * (n - 1) + tr) / n;

            // The very first candle opens an upward swing at its high.
            if (_extremBar < 0)
            {
                _extremBar = bar;
                _extrem = k.High;
                _aufwaerts = true;
                return;
            }
            if (_aufwaerts)
            {
                // An equal high moves the extreme to the later bar. The turn is only tested on
                // candles that set no new extreme.
                if (k.High >= _extrem)
                {
                    _extrem = k.High;
                    _extremBar = bar;
                }
                else if (_extrem - k.Low >= Umkehr())
                {
                    // The turn confirms the high at its own bar, and the down swing starts at this
                    // candle's low.
                    Setze(_extremBar, _extrem, true);
                    _aufwaerts = false;
                    _extrem = k.Low;
                    _extremBar = bar;
                }
            }
            else
            {
                if (k.Low <= _extrem)
                {
                    _extrem = k.Low;
                    _extremBar = bar;
                }
                else if (k.High - _extrem >= Umkehr())
                {
                    Setze(_extremBar, _extrem, false);
                    _aufwaerts = true;
                    _extrem = k.High;
                    _extremBar = bar;
                }
            }
        }

        private void Setze(int bar, decimal preis, bool hoch)
        {
            var p = new Punkt { Bar = bar, Preis = preis, Hoch = hoch };
            // Compares with the most recent point of the same kind, high with high and low with
            // low.
            var letzter = _punkte.LastOrDefault(x => x.Hoch == hoch);
            if (letzter != null)
                p.Art = hoch ? (preis > letzter.Preis ? "HH" : "LH") : (preis < letzter.Preis ? "LL" : "HL");
            // Sums from the bar after the previous point of either side through this point's bar;
            // the first point sums from bar 0.
            var (vol, delta) = Summe(_punkte.Count > 0 ? _punkte[_punkte.Count - 1].Bar + 1 : 0, bar);
            p.Volumen = vol;
            p.Delta = delta;
            // A break is an HH right after an LH high, or an LL right after an HL low.
            if (letzter != null && ((hoch && letzter.Art == "LH" && p.Art == "HH") || (!hoch && letzter.Art == "HL" && p.Art == "LL")))
                p.Bruch = true;
            _punkte.Add(p);
            // Keeps at most 2000 points by dropping the oldest.
            if (_punkte.Count > 2000)
                _punkte.RemoveAt(0);
        }

        /// <summary>
        /// Both ends are inclusive and missing candles are skipped; if von is greater than bis the
        /// result is zero.
        /// </summary>
        private (decimal vol, decimal delta) Summe(int von, int bis)
        {
            decimal v = 0, d = 0;
            for (int i = Math.Max(0, von); i <= bis; i++)
            {
                var k = GetCandle(i);
                if (k == null) continue;
                v += k.Volume;
                d += k.Delta;
            }
            return (v, d);
        }

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            var chart = ChartInfo?.PriceChartContainer;
            if (chart == null)
                return;
            List<Punkt> liste;
            int offenBar;
            decimal offen;
            bool aufwaerts;
            // The copy lets drawing run without holding the lock while OnCalculate changes the
            // list.
            lock (_lock)
            {
                liste = _punkte.ToList();
                offenBar = _extremBar;
                offen = _extrem;
                aufwaerts = _aufwaerts;
            }
            if (liste.Count == 0)
                return;
            // CurrentBar - 1 is not yet processed; if it goes past the open extreme in the running
            // direction, the last segment ends there.
            var letzte = GetCandle(CurrentBar - 1);
            if (letzte != null && CurrentBar - 1 > _bisBar)
            {
                if (aufwaerts && letzte.High >= offen) { offen = letzte.High; offenBar = CurrentBar - 1; }
                if (!aufwaerts && letzte.Low <= offen) { offen = letzte.Low; offenBar = CurrentBar - 1; }
            }
            int erster = chart.FirstVisibleBarNumber;
            int letzter = chart.LastVisibleBarNumber;

            var dicht = new RenderPen(Color.FromArgb(200, 200, 200, 200), 2f);
            for (int i = 0; i < liste.Count; i++)
            {
                var p = liste[i];
                // Each segment runs from a point to the next one, and the last one runs to the
                // open extreme with a dashed pen.
                int naechstBar = i + 1 < liste.Count ? liste[i + 1].Bar : offenBar;
                decimal naechstPreis = i + 1 < liste.Count ? liste[i + 1].Preis : offen;
                // A segment is skipped only when it lies entirely outside the visible bars.
                if (naechstBar < erster || p.Bar > letzter)
                    continue;
                int x1 = chart.GetXByBar(p.Bar, false);
                int y1 = chart.GetYByPrice(p.Preis, false);
                int x2 = chart.GetXByBar(naechstBar, false);
                int y2 = chart.GetYByPrice(naechstPreis, false);
                ctx.DrawLine(i + 1 < liste.Count ? dicht : new RenderPen(Color.FromArgb(200, 200, 200, 200), 1f, DashStyle.Dash), x1, y1, x2, y2);
            }

            foreach (var p in liste.Where(p => p.Bar >= erster && p.Bar <= letzter))
            {
                int x = chart.GetXByBar(p.Bar, false);
                int y = chart.GetYByPrice(p.Preis, false);
                // Green for HH and HL, red for LH and LL, gray for the first, unclassified points.
                Color farbe = p.Art == "HH" || p.Art == "HL" ? Color.FromArgb(0, 210, 110) : p.Art == "LH" || p.Art == "LL" ? Color.FromArgb(255, 90, 90) : Color.LightGray;
                string label = string.IsNullOrEmpty(p.Art) ? (p.Hoch ? "Hoch" : "Tief") : p.Art;
                if (BruchZeigen && p.Bruch)
                    label += " · Bruch";
                var zeilen = new List<(string, RenderFont, Color)> { (label, _fett, farbe) };
                if (VolumenZeigen)
                {
                    string delta = (p.Delta >= 0 ? "+" : "−") + ChartInfo.TryGetMinimizedVolumeString(Math.Abs(p.Delta));
                    zeilen.Add(("Vol " + ChartInfo.TryGetMinimizedVolumeString(p.Volumen) + "  Δ " + delta, _schrift, Color.FromArgb(220, 220, 220)));
                }
                // Each text line takes 14 px; labels go 8 px above highs and 8 px below lows.
                int gesamt = zeilen.Count * 14;
                int oben = p.Hoch ? y - 8 - gesamt : y + 8;
                for (int z = 0; z < zeilen.Count; z++)
                {
                    int breit = ctx.MeasureString(zeilen[z].Item1, zeilen[z].Item2).Width;
                    // Centres each line horizontally on the point.
                    ctx.DrawString(zeilen[z].Item1, zeilen[z].Item2, zeilen[z].Item3, x - breit / 2, oben + z * 14);
                }
                // A break also gets a 60 px dashed horizontal line at the point's price.
                if (BruchZeigen && p.Bruch)
                    ctx.DrawLine(new RenderPen(Color.FromArgb(220, 255, 200, 0), 2f, DashStyle.Dash), x - 30, y, x + 30, y);
            }
        }
    }
}
