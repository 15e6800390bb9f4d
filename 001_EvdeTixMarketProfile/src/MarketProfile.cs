/*
 * Builds a TPO profile from time periods and a volume profile from price-level volume for each
 * trading session, derives POC and value area for both, and draws them on the price chart with
 * prior sessions' levels and a day-type box. OnCalculate feeds each closed bar under the lock
 * through Verarbeite into Hinzu on the last session, and Berechne finalizes a session when the
 * next one begins. OnRender copies the last session, adds the forming bar to the copy, computes it
 * as unfinished and draws from that snapshot. Prices are handled as integer row indices through
 * Lvl and Preis, so nothing runs until Stufe is positive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;

namespace EvdeTix.MarketProfile
{
    /// <summary>
    /// Market Profile nach Auction-Market-Theory für den Kerzenchart.
    /// Das TPO-Profil jeder Handelssitzung (wird beim Session-Wechsel abgeschlossen) zeigt POC,
    /// Value Area, Single Prints und Initial Balance, daneben ein Volumenprofil. POC, VAH, VAL und VPOC
    /// der Vortage werden ab dem Ende ihrer Sitzung verlängert, bis ein Handel sie berührt ("unbewältigt").
    /// Die laufende Sitzung wird beim Zeichnen aus einer Kopie des Rechenstands ergänzt.
    /// </summary>
    [DisplayName("Nordlicht Market Profile")]
    [Category("Order Flow")]
    public class MarketProfile : Indicator
    {
        /// <summary>Zustand einer Handelssitzung.</summary>
        private sealed class Sitzung
        {
            /// <summary>
            /// First and latest bar index of the session; Hinzu moves Ende forward with every bar
            /// it adds.
            /// </summary>
            public int Start, Ende;
            /// <summary>
            /// Time of the first bar; TPO period numbers and the fallback IB start are counted from
            /// it.
            /// </summary>
            public DateTime Beginn;
            /// <summary>
            /// Open of the first bar, compared in the info box against the previous session's value
            /// area.
            /// </summary>
            public decimal Eroeffnung;
            /// <summary>
            /// Set by Hinzu once a bar arrives at or after the end of the IB window and at least
            /// one earlier bar fell inside it.
            /// </summary>
            public bool IbFertig;
            /// <summary>
            /// Extremes start at opposite sentinels so the first Max/Min takes the bar's value;
            /// IbHoch still at MinValue means no bar fell in the IB window.
            /// </summary>
            public decimal Hoch = decimal.MinValue, Tief = decimal.MaxValue, IbHoch = decimal.MinValue, IbTief = decimal.MaxValue;
            /// <summary>
            /// Key is the TPO period number, value the lowest and highest row reached in that
            /// period, so a row counts at most once per period.
            /// </summary>
            public readonly Dictionary<int, (long lo, long hi)> Perioden = new Dictionary<int, (long, long)>();
            /// <summary>
            /// Row to number of periods touching it; not readonly because Berechne replaces it with
            /// a freshly counted dictionary.
            /// </summary>
            public Dictionary<long, int> Tpo = new Dictionary<long, int>();
            public readonly Dictionary<long, decimal> Vol = new Dictionary<long, decimal>();
            /// <summary>
            /// Row indices that are valid only after Berechne has run on a non-empty profile.
            /// </summary>
            public long Poc, Vah, Val;
            public bool Fertig;
            /// <summary>
            /// Volume counterparts from VolumenVa; all three are 0 when Vol is empty.
            /// </summary>
            public long VPoc, VVah, VVal;
        }

        /// <summary>
        /// Guards _sitzungen, _beruehrt and _bisBar, which calculation, recalculation and rendering
        /// all touch.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<Sitzung> _sitzungen = new List<Sitzung>();
        /// <summary>
        /// Last bar index already fed into the sessions; -1 means none.
        /// </summary>
        private int _bisBar = -1;
        private readonly RenderFont _schrift = new RenderFont("Arial", 9);
        /// <summary>
        /// Labels placed in the current render pass as (x, baseline y, width), used by Linie to
        /// avoid overlaps and cleared at the start of each OnRender.
        /// </summary>
        private readonly List<(int x, int y, int w)> _beschriftet = new List<(int, int, int)>();
        private readonly RenderFont _fett = new RenderFont("Arial", 10, FontStyle.Bold);

        /// <summary>
        /// Values below 1 are treated as 1 minute in Hinzu.
        /// </summary>
        [DisplayName("01. TPO-Periode (Minuten)")]
        public int Periode { get; set; } = 30;

        /// <summary>
        /// Values below 1 are treated as 1 tick by Stufe.
        /// </summary>
        [DisplayName("02. Preisstufe (Ticks je Zeile)")]
        public int TicksJeZeile { get; set; } = 4;

        [DisplayName("03. Value Area (Prozent)")]
        public int ValueAreaProzent { get; set; } = 70;

        [DisplayName("04. Profil-Breite (Pixel)")]
        public int Breite { get; set; } = 220;

        [DisplayName("05. Vortage-Marken: so viele Tage")]
        public int Vortage { get; set; } = 5;

        [DisplayName("06. Nur unberührte Vortage-Marken")]
        public bool NurNaked { get; set; } = true;

        [DisplayName("07. Initial Balance (Minuten)")]
        public int IbMinuten { get; set; } = 60;

        /// <summary>
        /// Parsed with TimeSpan.TryParse; an empty or unparseable value makes IbBeginn fall back to
        /// the session start.
        /// </summary>
        [DisplayName("08. IB-Start UTC (z. B. 14:30 für ES/NQ, leer = Sitzungsbeginn)")]
        public string IbStartUtc { get; set; } = "14:30";

        /// <summary>
        /// Minimum length of a run of inner single-TPO rows before SinglePrints marks it.
        /// </summary>
        [DisplayName("09. Single Prints ab so vielen Zeilen")]
        public int MinSingles { get; set; } = 2;

        [DisplayName("10. Tagestyp-Kasten zeigen")]
        public bool KastenZeigen { get; set; } = true;

        [DisplayName("11. Volumenprofil zeigen (neben dem TPO-Profil)")]
        public bool VolumenZeigen { get; set; } = true;

        [DisplayName("11b. Abstand Volumen- zu TPO-Profil (Pixel)")]
        public int Abstand { get; set; } = 8;

        [DisplayName("12. Naked VPOC der Vortage zeigen")]
        public bool VpocVortage { get; set; } = true;

        /// <summary>Je (Sitzung, Preis): bis zu welcher Kerze gesucht wurde und die erste berührende Kerze (-1 = keine).</summary>
        private readonly Dictionary<(int start, decimal preis), (int kerze, int index)> _beruehrt =
            new Dictionary<(int, decimal), (int, int)>();

        /// <summary>
        /// Hides the default data series because the output is only drawn, draws below price bars
        /// and subscribes to the Intrabar drawing layout.
        /// </summary>
        public MarketProfile()
            : base(true)
        {
            DenyToChangePanel = true;
            Panel = "Chart";
            if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries serie) { serie.IsHidden = true; serie.ShowZeroValue = false; }
            EnableCustomDrawing = true;
            DrawAbovePrice = false;
            SubscribeToDrawingEvents(DrawingLayouts.Intrabar);
        }

        /// <summary>
        /// Price height of one row: tick size times ticks per row, e.g. 0.25 × 4 = 1.00; it is 0
        /// without instrument info, which stops both calculation and rendering.
        /// </summary>
        private decimal Stufe => (InstrumentInfo?.TickSize ?? 0m) * Math.Max(1, TicksJeZeile);
        /// <summary>Preiszeile zu einem Preis (ganzzahliger Index). Floor+Eps gegen Rundungsfehler.</summary>
        private long Lvl(decimal preis) => (long)Math.Floor(preis / Stufe + 0.0000001m);
        /// <summary>
        /// Lower edge of a row; with Stufe 1.00, Lvl(5012.75) gives 5012 and Preis(5012) gives
        /// 5012.00, the row spanning up to Preis(5013).
        /// </summary>
        private decimal Preis(long lvl) => lvl * Stufe;

        protected override void OnRecalculate()
        {
            // A full recalculation drops all sessions and touch searches so the next OnCalculate
            // calls rebuild everything from bar 0.
            lock (_lock) { _sitzungen.Clear(); _beruehrt.Clear(); _bisBar = -1; }
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            // Without a positive row height Lvl would divide by zero.
            if (Stufe <= 0) return;
            lock (_lock)
            {
                // Feeds every bar up to bar - 1 not yet processed, leaving the possibly still
                // forming bar to the render snapshot; repeated calls for the same bar do nothing
                // and skipped indices are caught up.
                while (_bisBar < bar - 1)
                {
                    _bisBar++;
                    Verarbeite(_bisBar);
                }
            }
        }

        private void Verarbeite(int bar)
        {
            var c = GetCandle(bar);
            if (c == null) return;
            // A session begins at the first processed bar or wherever IsNewSession reports a
            // boundary.
            if (_sitzungen.Count == 0 || IsNewSession(bar))
            {
                if (_sitzungen.Count > 0)
                {
                    var alte = _sitzungen[_sitzungen.Count - 1];
                    // The ending session is computed as finished from its complete data before the
                    // new one is appended.
                    Berechne(alte, true);
                }
                // Start and Ende both point at the opening bar; Hinzu below then adds that bar's
                // data.
                _sitzungen.Add(new Sitzung { Start = bar, Ende = bar, Beginn = c.Time, Eroeffnung = c.Open });
            }
            Hinzu(_sitzungen[_sitzungen.Count - 1], bar, c);
        }

        /// <summary>IB-Startzeit einer Sitzung (Uhrzeit aus IbStartUtc, sonst Sitzungsbeginn).</summary>
        private DateTime IbBeginn(Sitzung s)
        {
            // Example: "14:30" with a session beginning 22:00 on day D gives D 14:30, which is
            // earlier, so D+1 14:30; a session beginning 09:00 gets D 14:30.
            if (!string.IsNullOrWhiteSpace(IbStartUtc) && TimeSpan.TryParse(IbStartUtc, out var uhr))
            {
                var d = s.Beginn.Date + uhr;
                return d < s.Beginn ? d.AddDays(1) : d;
            }
            return s.Beginn;
        }

        private void Hinzu(Sitzung s, int bar, IndicatorCandle c)
        {
            s.Ende = bar;
            s.Hoch = Math.Max(s.Hoch, c.High);
            s.Tief = Math.Min(s.Tief, c.Low);
            // Whole periods elapsed since Beginn, e.g. Periode 30 and a bar 75 minutes in gives
            // 2.5, truncated to 2; bars in one period merge into one range.
            var periode = (int)((c.Time - s.Beginn).TotalMinutes / Math.Max(1, Periode));
            var lo = Lvl(c.Low);
            var hi = Lvl(c.High);
            // Merging keeps one low-high range per period, so overlapping bars in the same period
            // do not add extra TPOs.
            s.Perioden[periode] = s.Perioden.TryGetValue(periode, out var p)
                ? (Math.Min(p.lo, lo), Math.Max(p.hi, hi)) : (lo, hi);
            // Volumen je Stufe: aus den Preisstufen der Kerze, sonst gleichmäßig auf die Kerzenspanne.
            var levels = c.GetAllPriceLevels()?.Where(x => x.Volume > 0).ToList();
            // Several tick-level volumes that fall into the same row are added together through
            // Lvl.
            if (levels != null && levels.Count > 0)
                foreach (var lv in levels)
                {
                    var z = Lvl(lv.Price);
                    s.Vol[z] = (s.Vol.TryGetValue(z, out var v) ? v : 0) + lv.Volume;
                }
            else if (c.Volume > 0)
            {
                // Even split, e.g. volume 900 over rows 100 to 102 gives 300 each; hi is never
                // below lo, so the divisor is at least 1.
                var anteil = c.Volume / (hi - lo + 1);
                for (var z = lo; z <= hi; z++)
                    s.Vol[z] = (s.Vol.TryGetValue(z, out var v) ? v : 0) + anteil;
            }
            var ib = IbBeginn(s);
            // The IB window is half-open, from its start up to but excluding start plus IbMinuten;
            // IbFertig is only set once IbHoch has been raised by a bar inside it.
            if (c.Time >= ib && c.Time < ib.AddMinutes(IbMinuten))
            {
                s.IbHoch = Math.Max(s.IbHoch, c.High);
                s.IbTief = Math.Min(s.IbTief, c.Low);
            }
            else if (c.Time >= ib.AddMinutes(IbMinuten) && s.IbHoch > decimal.MinValue) s.IbFertig = true;
        }

        private void Berechne(Sitzung s, bool fertig)
        {
            // Counts are rebuilt from Perioden on every call, so running it again on the same
            // session gives the same result.
            var tpo = new Dictionary<long, int>();
            foreach (var (lo, hi) in s.Perioden.Values)
                for (var z = lo; z <= hi; z++) tpo[z] = tpo.TryGetValue(z, out var v) ? v + 1 : 1;
            s.Tpo = tpo;
            s.Fertig = fertig;
            // With no rows, Poc, Vah and Val keep their previous values (0 for a new session).
            if (tpo.Count == 0) return;
            var lvls = tpo.Keys.OrderBy(x => x).ToList();
            var max = tpo.Values.Max();
            var mitte = (lvls[0] + lvls[lvls.Count - 1]) / 2.0;
            // Among rows with the top count, the one nearest the middle of the range wins; e.g.
            // rows 10 to 20 with top counts at 12 and 17 and middle 15 pick 17 (distance 2 against
            // 3), and equal distances keep the lower row.
            s.Poc = lvls.Where(l => tpo[l] == max).OrderBy(l => Math.Abs(l - mitte)).First();
            // Value Area: vom POC aus je Schritt die stärkere der beiden Nachbarzeilen, bis zum Zielanteil.
            var ziel = tpo.Values.Sum() * ValueAreaProzent / 100.0;
            // Example: 40 TPOs at 70 percent give a target of 28, and expansion starts with the
            // POC row's own count.
            var i = lvls.IndexOf(s.Poc);
            int lo2 = i, hi2 = i;
            double summe = tpo[s.Poc];
            // Stops when the target is reached or both ends of the profile are included.
            while (summe < ziel && (lo2 > 0 || hi2 < lvls.Count - 1))
            {
                var unten = lo2 > 0 ? tpo[lvls[lo2 - 1]] : -1;
                var oben = hi2 < lvls.Count - 1 ? tpo[lvls[hi2 + 1]] : -1;
                // Equal neighbours extend upward; a missing side scores -1, so the existing side
                // is always taken.
                if (oben >= unten) { hi2++; summe += oben; }
                else { lo2--; summe += unten; }
            }
            s.Vah = lvls[hi2];
            s.Val = lvls[lo2];
            (s.VPoc, s.VVah, s.VVal) = VolumenVa(s.Vol);
        }

        /// <summary>VPOC und Volumen-Value-Area (gleiche Regel, Volumen statt Zeit).</summary>
        private (long vpoc, long vah, long val) VolumenVa(Dictionary<long, decimal> vol)
        {
            // An empty volume map yields row 0 for all three values.
            if (vol.Count == 0) return (0, 0, 0);
            var lvls = vol.Keys.OrderBy(x => x).ToList();
            // Unlike the TPO POC, ties here have no preference for the middle; the first maximum
            // in enumeration order wins.
            var poc = vol.OrderByDescending(x => x.Value).First().Key;
            var ziel = vol.Values.Sum() * ValueAreaProzent / 100m;
            int lo = lvls.IndexOf(poc), hi = lo;
            decimal summe = vol[poc];
            // Same expansion as in Berechne, with decimal volume sums instead of TPO counts.
            while (summe < ziel && (lo > 0 || hi < lvls.Count - 1))
            {
                var unten = lo > 0 ? vol[lvls[lo - 1]] : -1;
                var oben = hi < lvls.Count - 1 ? vol[lvls[hi + 1]] : -1;
                if (oben >= unten) { hi++; summe += oben; }
                else { lo--; summe += unten; }
            }
            return (poc, lvls[hi], lvls[lo]);
        }

        /// <summary>Erste Kerze nach der Sitzung, deren Spanne den Preis berührt; -1 = noch unbewältigt.</summary>
        private int Beruehrt(Sitzung s, decimal preis)
        {
            // The key includes the price, so each marker of a session keeps its own search
            // progress.
            var schluessel = (s.Start, preis);
            int start, gefunden;
            if (!_beruehrt.TryGetValue(schluessel, out var frueher))
            {
                // A first search starts just after the session's last bar.
                start = s.Ende; gefunden = -1;
            }
            else (start, gefunden) = frueher;
            // A touch once found is returned from the cache without rescanning.
            if (gefunden >= 0) return gefunden;
            // Example: session ending at bar 80 and CurrentBar 100 scans 81 to 99; without a hit
            // it stores 98, so the next call starts at 99.
            for (var j = start + 1; j <= CurrentBar - 1; j++)
            {
                var k = GetCandle(j);
                if (k != null && k.Low <= preis && k.High >= preis) { gefunden = j; break; }
            }
            // Suchstand merken; die noch laufende letzte Kerze wird beim nächsten Mal erneut geprüft.
            _beruehrt[schluessel] = (gefunden >= 0 ? gefunden : Math.Max(s.Ende, CurrentBar - 2), gefunden);
            return gefunden;
        }

        private string Handelstag(Sitzung s)
        {
            // Dated by the session's last bar, clamped to the last existing bar, falling back to
            // Beginn if no candle is returned.
            var ende = GetCandle(Math.Min(s.Ende, CurrentBar - 1))?.Time ?? s.Beginn;
            return ende.ToString("dd.MM.");
        }

        private static string Tagestyp(Sitzung s)
        {
            // No classification while the IB window has not ended or has no range.
            if (!s.IbFertig || s.IbHoch <= s.IbTief) return "Initial Balance läuft noch";
            var ib = s.IbHoch - s.IbTief;
            bool hoch = s.Hoch > s.IbHoch, tief = s.Tief < s.IbTief;
            var spanne = s.Hoch - s.Tief;
            if (hoch && tief) return "Neutraltag (IB nach beiden Seiten verlassen)";
            if (!hoch && !tief) return "Balance-Tag (bleibt in der IB)";
            // Example with an IB of 10 broken only upward: day range 22 is at least 20, so trend
            // day up; range 11 is at most 11.5, so normal day; range 15 gives normal variation up.
            if (spanne >= 2m * ib) return $"Trendtag {(hoch ? "nach oben" : "nach unten")}";
            if (spanne <= 1.15m * ib) return "Normaltag";
            return $"Normale Variation {(hoch ? "nach oben" : "nach unten")}";
        }

        // ------------------------------------------------------------------ Zeichnen

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            var ch = ChartInfo?.PriceChartContainer;
            if (ch == null || Stufe <= 0) return;
            var region = ch.Region;
            // Labels from the previous frame must not push this frame's labels aside.
            _beschriftet.Clear();
            // kein Lock-Gehalten-beim-Zeichnen: der Rechenstand wird einmal per Snapshot gelesen
            List<Sitzung> sitzungen;
            Sitzung laufend;
            lock (_lock)
            {
                if (_sitzungen.Count == 0) return;
                var gespeichert = _sitzungen[_sitzungen.Count - 1];
                // Scalar fields are copied; Tpo is not, because Berechne rebuilds it from
                // Perioden.
                laufend = new Sitzung
                {
                    Start = gespeichert.Start, Ende = gespeichert.Ende, Beginn = gespeichert.Beginn, Eroeffnung = gespeichert.Eroeffnung,
                    Hoch = gespeichert.Hoch, Tief = gespeichert.Tief, IbHoch = gespeichert.IbHoch, IbTief = gespeichert.IbTief, IbFertig = gespeichert.IbFertig
                };
                // Perioden and Vol are copied entry by entry so that Hinzu on laufend cannot change the
                // stored session's dictionaries.
                foreach (var t in gespeichert.Perioden) laufend.Perioden[t.Key] = t.Value;
                foreach (var t in gespeichert.Vol) laufend.Vol[t.Key] = t.Value;
                // The forming bar is added only if OnCalculate has not already processed it into
                // the stored session.
                var letzte = GetCandle(CurrentBar - 1);
                if (letzte != null && CurrentBar - 1 > _bisBar)
                {
                    // If the forming bar opens a new session, the stored last session is finalized
                    // now and kept whole, and the copy restarts with only that bar. The check
                    // against gespeichert.Start stops a second session from starting on the same bar.
                    if (IsNewSession(CurrentBar - 1) && CurrentBar - 1 > gespeichert.Start)
                    {
                        // The stored session is finalized in place under the lock; Verarbeite
                        // computes it again once that bar is processed.
                        Berechne(gespeichert, true);
                        laufend = new Sitzung { Start = CurrentBar - 1, Ende = CurrentBar - 1, Beginn = letzte.Time, Eroeffnung = letzte.Open };
                        // All stored sessions stay, and the copy follows them as the new active
                        // session.
                        sitzungen = _sitzungen.ToList();
                    }
                    else sitzungen = _sitzungen.Take(_sitzungen.Count - 1).ToList();
                    Hinzu(laufend, CurrentBar - 1, letzte);
                }
                else sitzungen = _sitzungen.Take(_sitzungen.Count - 1).ToList();
                // The copy is computed as unfinished, so it is the only session with Fertig false
                // in the list drawn.
                Berechne(laufend, false);
                sitzungen.Add(laufend);
            }
            var ersteSichtbar = ch.FirstVisibleBarNumber;
            var letzteSichtbar = ch.LastVisibleBarNumber;
            // aktiv is always the copy built above; vorherige is the session before it, if any.
            var aktiv = sitzungen[sitzungen.Count - 1];
            var vorherige = sitzungen.Count > 1 ? sitzungen[sitzungen.Count - 2] : null;

            // 1) Profile der sichtbaren Sitzungen, ab der ersten Kerze der Sitzung.
            foreach (var s in sitzungen.Where(s => s.Ende >= ersteSichtbar && s.Start <= letzteSichtbar && s.Tpo.Count > 0))
            {
                // The profile spans from the session's first bar to its last, with a width capped
                // by Breite but at least 20 pixels even for narrow sessions.
                var x0 = ch.GetXByBar(s.Start, false);
                var x1 = ch.GetXByBar(s.Ende, false);
                var bBreite = Math.Max(20, Math.Min(Breite, x1 - x0));
                var max = s.Tpo.Values.Max();
                var lvls = s.Tpo.Keys.OrderBy(l => l).ToList();
                var singles = SinglePrints(s, lvls);
                foreach (var l in lvls)
                {
                    // y0 is the upper edge of the row and y1 the lower one; the height leaves a
                    // 1-pixel gap between rows.
                    var y0 = ch.GetYByPrice(Preis(l + 1), false);
                    var y1 = ch.GetYByPrice(Preis(l), false);
                    var hBalken = Math.Max(1, y1 - y0 - 1);
                    // Width proportional to the count, e.g. bBreite 200, count 3 and maximum 12
                    // give 50 pixels, with at least 1 pixel.
                    var b = Math.Max(1, bBreite * s.Tpo[l] / max);
                    // Colour priority runs POC, then single prints, then value area, then the
                    // remaining rows.
                    var c = l == s.Poc ? Color.FromArgb(200, 255, 120, 0)
                          : singles.Contains(l) ? Color.FromArgb(170, 255, 220, 0)
                          : (l >= s.Val && l <= s.Vah) ? Color.FromArgb(110, 70, 130, 220)
                          : Color.FromArgb(70, 150, 150, 150);
                    ctx.FillRectangle(c, new Rectangle(x0, y0, b, hBalken));
                }
                // Value-Area-Kante
                var kante = new RenderPen(Color.FromArgb(180, 70, 130, 220), 1, DashStyle.Dot);
                // The value-area edges lie at the top of the Vah row and the bottom of the Val
                // row, across the session's bar span.
                var vaoY = ch.GetYByPrice(Preis(s.Vah + 1), false);
                var vaY = ch.GetYByPrice(Preis(s.Val), false);
                ctx.DrawLine(kante, x0, vaoY, x1, vaoY);
                ctx.DrawLine(kante, x0, vaY, x1, vaY);

                // Volumenprofil rechts neben dem TPO-Profil
                if (VolumenZeigen && s.Vol.Count > 0)
                {
                    var vmax = s.Vol.Values.Max();
                    var vx0 = x0 + bBreite + Abstand;
                    // For the active session the volume profile may extend to 60 pixels short of
                    // the panel's right edge.
                    var vx1 = ReferenceEquals(s, aktiv) ? region.Right - 60 : x1;
                    var vBreite = Math.Max(20, Math.Min(Breite, vx1 - vx0));
                    foreach (var l in s.Vol.Keys)
                    {
                        var anteil = s.Vol[l];
                        if (anteil <= 0) continue;
                        var vy0 = ch.GetYByPrice(Preis(l + 1), false);
                        var vy1 = ch.GetYByPrice(Preis(l), false);
                        // Scaled like the TPO bars, e.g. vBreite 100 with half the maximum volume
                        // gives 50 pixels.
                        var v = Math.Max(1, (int)(vBreite * anteil / vmax));
                        var c = l == s.VPoc ? Color.FromArgb(220, 230, 0, 200)
                              : (l >= s.VVal && l <= s.VVah) ? Color.FromArgb(120, 0, 190, 170)
                              : Color.FromArgb(70, 0, 140, 130);
                        ctx.FillRectangle(c, new Rectangle(vx0, vy0, v, Math.Max(1, vy1 - vy0 - 1)));
                    }
                    // The VPOC line runs through the middle of its row.
                    var vyvp = ch.GetYByPrice(Preis(s.VPoc) + Stufe / 2, false);
                    ctx.DrawLine(new RenderPen(Color.FromArgb(220, 230, 0, 200), 1), vx0, vyvp, vx0 + vBreite, vyvp);
                    ctx.DrawString("VPOC", _schrift, Color.FromArgb(230, 0, 200), vx0 + vBreite + 3, vyvp - 7);
                }

                // Poor High / Poor Low
                if (s.Tpo[lvls[lvls.Count - 1]] >= 2)
                    ctx.DrawString("Poor High", _schrift, Color.FromArgb(255, 90, 90), x0 + 2, ch.GetYByPrice(Preis(lvls[lvls.Count - 1] + 1), false) - 14);
                // Like the high above, a lowest row touched in at least two periods is labelled as
                // a poor low.
                if (s.Tpo[lvls[0]] >= 2)
                    ctx.DrawString("Poor Low", _schrift, Color.FromArgb(0, 200, 110), x0 + 2, ch.GetYByPrice(Preis(lvls[0]), false) + 2);

                // Initial Balance
                if (s.IbHoch > decimal.MinValue && s.IbHoch > s.IbTief)
                {
                    var spanne = s.IbHoch - s.IbTief;
                    // IB lines of the active session reach the panel's right edge; older ones end
                    // at their last bar.
                    var endeX = ReferenceEquals(s, aktiv) ? region.Right : x1;
                    Linie(ctx, ch, s.IbHoch, x0, endeX, Color.FromArgb(230, 0, 190, 255), 2, DashStyle.Solid, "IB Hoch");
                    Linie(ctx, ch, s.IbTief, x0, endeX, Color.FromArgb(230, 0, 190, 255), 2, DashStyle.Solid, "IB Tief");
                    if (ReferenceEquals(s, aktiv))
                    {
                        var intens = Color.FromArgb(150, 0, 190, 255);
                        // Extensions for the active session, e.g. IB 100 to 110 gives 1.5x at 115
                        // and 95 and 2x at 120 and 90.
                        Linie(ctx, ch, s.IbHoch + spanne * 0.5m, x0, endeX, intens, 1, DashStyle.Dash, "IB 1,5x");
                        Linie(ctx, ch, s.IbTief - spanne * 0.5m, x0, endeX, intens, 1, DashStyle.Dash, "IB 1,5x");
                        Linie(ctx, ch, s.IbHoch + spanne, x0, endeX, intens, 1, DashStyle.Dash, "IB 2x");
                        Linie(ctx, ch, s.IbTief - spanne, x0, endeX, intens, 1, DashStyle.Dash, "IB 2x");
                    }
                }
            }

            // 2) Vortageswerte (POC, VAH, VAL, VPOC) der letzten Sitzungen: ab der letzten Kerze
            // der Sitzung, verlängert bis zur ersten Berührung im weiteren Verlauf.
            var vortage = 0;
            // Starts with the session before the active copy; empty sessions skipped by continue
            // still use up one of the Vortage slots.
            for (var i = sitzungen.Count - 2; i >= 0 && vortage < Vortage; i--, vortage++)
            {
                var s = sitzungen[i];
                if (s.Tpo.Count == 0) continue;
                var datum = Handelstag(s);
                var marken = new List<(long lvl, string name, Color c)>
                {
                    (s.Poc, "POC", Color.FromArgb(255, 120, 0)),
                    (s.Vah, "VAH", Color.FromArgb(120, 170, 255)),
                    (s.Val, "VAL", Color.FromArgb(120, 170, 255))
                };
                // The VPOC marker appears only when both the volume profile and the VPOC option
                // are on.
                if (VolumenZeigen && VpocVortage && s.Vol.Count > 0) marken.Add((s.VPoc, "VPOC", Color.FromArgb(230, 0, 200)));
                foreach (var (lvl, name, c) in marken)
                {
                    // Markers sit at the middle of their row, and the touch test uses that same
                    // price.
                    var preis = Preis(lvl) + Stufe / 2;
                    int berührt;
                    // Beruehrt reads and writes _beruehrt, which OnRecalculate clears under the
                    // same lock.
                    lock (_lock) berührt = Beruehrt(s, preis);
                    // With NurNaked touched markers are hidden; otherwise they are drawn faint and
                    // end at the touching bar.
                    if (NurNaked && berührt >= 0) continue;
                    var startX = ch.GetXByBar(s.Ende, false);
                    var endX = berührt >= 0 ? ch.GetXByBar(berührt, false) : region.Right;
                    // Skipped when the line lies entirely left or right of the visible panel.
                    if (endX < region.Left || startX > region.Right) continue;
                    // POC and VPOC markers are thicker and solid, and get a "naked" suffix while
                    // untouched.
                    Linie(ctx, ch, preis, Math.Max(region.Left, startX), endX, Color.FromArgb(berührt >= 0 ? 90 : 220, c), name.Contains("POC") ? 2 : 1, name.Contains("POC") ? DashStyle.Solid : DashStyle.Dash, $"{name} {datum}" + (name.Contains("POC") && berührt < 0 ? " naked" : ""));
                }
            }

            // 3) Tagesinfo-Kasten unten links
            if (KastenZeigen)
            {
                var zeilen = new List<(string text, Color c)>
                {
                    ($"Market Profile {Handelstag(aktiv)}", Color.White),
                    (Tagestyp(aktiv), Color.FromArgb(255, 200, 0))
                };
                // Opening is compared with the top edge of the Vah row and the bottom edge of the
                // Val row, the same bounds drawn as value-area edges.
                if (vorherige != null && vorherige.Tpo.Count > 0)
                {
                    var oben = Preis(vorherige.Vah + 1);
                    var unten = Preis(vorherige.Val);
                    var o = aktiv.Eroeffnung;
                    zeilen.Add((o > oben ? "Eröffnung über der Value Area des Vortags"
                              : o < unten ? "Eröffnung unter der Value Area des Vortags"
                              : "Eröffnung in der Value Area des Vortags", Color.LightGray));
                }
                if (aktiv.IbHoch > aktiv.IbTief)
                    zeilen.Add(($"IB-Spanne {ChartInfo.GetPriceString(aktiv.IbHoch - aktiv.IbTief)}  ·  Tagesspanne {ChartInfo.GetPriceString(aktiv.Hoch - aktiv.Tief)}", Color.LightGray));
                // Box width comes from the widest line measured in the bold font plus 16 pixels
                // padding; each line takes 17 pixels.
                var breite = zeilen.Max(z => ctx.MeasureString(z.text, _fett).Width) + 16;
                var hoehe = zeilen.Count * 17 + 8;
                var box = new Rectangle(region.Left + 8, region.Bottom - hoehe - 8, breite, hoehe);
                ctx.FillRectangle(Color.FromArgb(200, 15, 15, 15), box);
                for (var i = 0; i < zeilen.Count; i++)
                    ctx.DrawString(zeilen[i].text, i == 0 ? _fett : _schrift, zeilen[i].c, box.Left + 8, box.Top + 5 + i * 17);
            }
        }

        /// <summary>Lücken (Single Prints) im Profil: zusammenhängende innere Zeilen mit nur einer TPO, ab MinSingles Zeilen.</summary>
        private HashSet<long> SinglePrints(Sitzung s, List<long> lvls)
        {
            var setz = new HashSet<long>();
            var lauf = new List<long>();
            // The first and last rows are skipped, so profile extremes never count as single
            // prints; e.g. counts 3,1,1,2,1,4 with MinSingles 2 mark the second and third rows
            // only.
            for (var i = 1; i < lvls.Count - 1; i++)
            {
                if (s.Tpo[lvls[i]] == 1) lauf.Add(lvls[i]);
                else { if (lauf.Count >= MinSingles) setz.UnionWith(lauf); lauf.Clear(); }
            }
            // A run that reaches the second-to-last row is flushed here, since no later row ends
            // it.
            if (lauf.Count >= MinSingles) setz.UnionWith(lauf);
            return setz;
        }

        /// <summary>Waagerechte Referenzlinie von x0 bis x1 inkl. Beschriftung, nur wenn im Chart-Panel sichtbar.</summary>
        private void Linie(RenderContext ctx, IChartContainer ch, decimal preis, int x0, int x1, Color farbe, int dicke, DashStyle stil, string text)
        {
            var y = ch.GetYByPrice(preis, false);
            // Lines off the panel vertically are neither drawn nor registered as labels.
            if (y < ch.Region.Top || y > ch.Region.Bottom) return;
            ctx.DrawLine(new RenderPen(farbe, dicke, stil), x0, y, x1, y);
            var breite = ctx.MeasureString(text, _schrift).Width;
            // Beschriftung nahe dem rechten Ende; bei Überschneidung mit einer anderen nach links ausweichen.
            var xt = Math.Max(x0, x1 - breite - 70);
            // Example: width 40 and x1 600 give xt 490; each overlap shifts it left by 52 until it
            // is clear or would pass x0, where it stays.
            while (_beschriftet.Any(b => Math.Abs(b.y - y) < 13 && xt < b.x + b.w + 8 && xt + breite + 8 > b.x) && xt - breite - 12 > x0)
                xt -= breite + 12;
            // Registered so labels drawn later in this frame move aside; earlier lines keep their
            // place.
            _beschriftet.Add((xt, y, breite));
            ctx.DrawString(text, _schrift, farbe, xt, y - 13);
        }
    }
}
