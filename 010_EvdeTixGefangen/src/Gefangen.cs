/*
 * Estimates how much Binance BTCUSDT futures open interest built up over the last 30 days at each
 * price level, and draws it on the ATAS price chart. A timer runs Laden, which fetches open
 * interest samples and 5-minute klines into the shared maps _oi and _kerzen under _lock. Rechnen
 * then turns a snapshot of those maps into a new Karte, which is published to _karte. OnRender
 * reads _karte under the same lock. The Final layer draws bars and leverage lines for longs above
 * and shorts below the last close, and the Historical layer draws line labels and a summary box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace EvdeTix.Gefangen
{
    /// <summary>
    /// Indicator fixed to the chart panel; its own data series is hidden and all output comes from
    /// custom drawing.
    /// </summary>
    [DisplayName("EvdeTix Gefangene Positionen (BTC, Binance)")]
    [Category("Order Flow")]
    public class Gefangen : Indicator
    {
        // Schaetzung: Wo wurden die Positionen eroeffnet, die in den letzten 30 Tagen entstanden und noch
        // offen sind (gefangen im Minus)? Gebraucht werden Binance-Open-Interest (letzte 30 Tage) und
        // 5-Minuten-Kerzen. Je Kerze wird der ZUWACHS des OI auf die Preisstufe des Kerzen-Schwerpunkts
        // gelegt und nach dem Taker-Kaufanteil auf Longs und Shorts verteilt.

        const long Ms = 300000;            //  5 Minuten in Millisekunden
        private const int TageZurueck = 30; // Positionsdauer

        /// <summary>
        /// Result of one calculation. Longs and Shorts map a level (a multiple of the bucket width)
        /// to estimated BTC. AltLongs and AltShorts hold half each of the first sample, shrunk by
        /// later closings. Verlauf holds every kline's high and low in time order, for the
        /// liquidation checks.
        /// </summary>
        private sealed class Karte
        {
            /// <summary>
            /// Local time of the calculation, shown as HH:mm in the box.
            /// </summary>
            public DateTime Stand;
            public double AltLongs, AltShorts;            // Bestand vor dem Zeitraum
            public double OiJetzt;
            /// <summary>
            /// Number of open interest samples in the snapshot the calculation used.
            /// </summary>
            public int Punkte;
            /// <summary>
            /// Set by Rechnen when data is insufficient, or by Laden when a request fails.
            /// </summary>
            public string Fehler;
            public Dictionary<int, double> Longs = new Dictionary<int, double>();   // Preisstufe -> geschaetzte BTC
            public Dictionary<int, double> Shorts = new Dictionary<int, double>();  // Preisstufe -> geschaetzte BTC
            /// <summary>
            /// Kline open time of the first open interest increase assigned to a level; HebelLinien
            /// only checks price history from this point on.
            /// </summary>
            public Dictionary<int, long> Erst = new Dictionary<int, long>();        // Preisstufe -> erster Zuwachs
            public List<(long Zeit, double Hoch, double Tief)> Verlauf = new List<(long, double, double)>();
        }

        /// <summary>
        /// Written by Laden and read by OnRender, both under _lock.
        /// </summary>
        private Karte _karte;
        private Timer _timer;
        /// <summary>
        /// 0/1 flag swapped with Interlocked so that only one Laden runs at a time; overlapping
        /// timer ticks return at once.
        /// </summary>
        private int _laeuft;
        /// <summary>
        /// Set only after a full 30-day load succeeds, so a failed first load is retried in full on
        /// the next tick.
        /// </summary>
        private bool _geladen;
        private readonly object _lock = new object();
        /// <summary>
        /// Sample timestamp in ms mapped to sumOpenInterest; being sorted lets Rechnen walk the
        /// samples in time order.
        /// </summary>
        private readonly SortedDictionary<long, double> _oi = new SortedDictionary<long, double>();
        /// <summary>
        /// Keyed by kline open time. Holds the volume-weighted price, the taker buy share of
        /// volume, and the high and low; a zero-volume kline stores its close and a share of 0.5.
        /// </summary>
        private readonly Dictionary<long, (double Schwerpunkt, double Taker, double Hoch, double Tief)> _kerzen
            = new Dictionary<long, (double, double, double, double)>();
        /// <summary>
        /// One shared client with a 25 s timeout; timeouts and HTTP errors surface as exceptions
        /// that Laden catches.
        /// </summary>
        private static readonly HttpClient Web = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        private readonly RenderFont _klein = new RenderFont("Arial", 9.5f);
        private readonly RenderFont _fett = new RenderFont("Arial", 10f, FontStyle.Bold);
        private readonly RenderFont _zahl = new RenderFont("Arial", 8.5f);

        /// <summary>
        /// Bucket width for price levels; Rechnen and OnRender raise values below 10 to 10.
        /// </summary>
        [DisplayName("1. Preisstufe in $")] public int Stufe { get; set; } = 200;
        [DisplayName("2. Breite der Balken (Pixel)")] public int Breite { get; set; } = 170;
        [DisplayName("3. Abstand vom linken Rand (Pixel)")] public int Abstand { get; set; }
        [DisplayName("4. Auch Positionen im Plus zeigen (blass)")] public bool PlusZeigen { get; set; }
        [DisplayName("5. Kasten zeigen")] public bool KastenZeigen { get; set; } = true;
        [DisplayName("6. Kasten rechts oben (sonst links oben)")] public bool KastenRechts { get; set; } = true;
        [DisplayName("7. Kasten: Abstand von oben (Pixel)")] public int KastenAbstandOben { get; set; } = 8;
        [DisplayName("9. Kasten: Abstand vom seitlichen Rand (Pixel)")] public int KastenAbstandSeite { get; set; } = 8;
        /// <summary>
        /// Read only in OnInitialize, with a floor of 2 minutes, so the timer keeps its period
        /// until the indicator is initialised again.
        /// </summary>
        [DisplayName("8. Neu laden alle (Minuten)")] public int Minuten { get; set; } = 5;
        [DisplayName("10. Hebel-Linien zeigen (groesster Block je Seite)")] public bool HebelZeigen { get; set; } = true;
        [DisplayName("11. Hebel (mit Komma getrennt)")] public string HebelListe { get; set; } = "10,20,25";
        /// <summary>
        /// Clamped to 5–90 % when the labels are placed.
        /// </summary>
        [DisplayName("12. Hebel-Linien: Beschriftung bei % der Chartbreite")] public int HebelText { get; set; } = 45;
        /// <summary>
        /// Base URL prefixed to both the open interest path and the klines path.
        /// </summary>
        [DisplayName("13. Adresse Binance Futures")] public string AdresseBinance { get; set; } = "https://fapi.binance.com";

        // Hebel = Schaetzung. Longs werden beim Fallen, Shorts beim Steigen des Preises liquidiert,
        // grob bei 1/h Abstand vom Einstieg abzueglich 0,5 % Marge.
        private List<int> Hebel()
        {
            // Splits on comma, semicolon and space and keeps integers from 2 to 125, without
            // duplicates and in ascending order; for example "25; 10,10,x" gives [10, 25], and
            // null counts as empty.
            var a = new List<int>();
            foreach (var t in (HebelListe ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(t, out var h) && h >= 2 && h <= 125) a.Add(h);
            return a.Distinct().OrderBy(h => h).ToList();
        }

        /// <summary>
        /// For one level and side, gives a liquidation price per leverage and whether price has
        /// touched it since the level's first increase. Levels without an Erst entry give an empty
        /// list. With no klines since then, hoch stays at MinValue and tief at MaxValue, so no line
        /// counts as reached.
        /// </summary>
        private List<(int Hebel, double Preis, bool Erreicht)> HebelLinien(Karte k, int block, bool lang)
        {
            var r = new List<(int, double, bool)>();
            if (!k.Erst.TryGetValue(block, out var start)) return r;
            double hoch = double.MinValue, tief = double.MaxValue;
            // Only klines from the level's first increase onward count toward the reached check.
            foreach (var v in k.Verlauf) if (v.Zeit >= start) { hoch = Math.Max(hoch, v.Hoch); tief = Math.Min(tief, v.Tief); }
            const double Marge = 0.005;
            foreach (var h in Hebel())
            {
                // Example with block 60000 and leverage 10: longs get 60000 × (1 − 0.1 + 0.005) =
                // 54300, shorts get 60000 × (1 + 0.1 − 0.005) = 65700.
                var pr = lang ? block * (1 - 1.0 / h + Marge) : block * (1 + 1.0 / h - Marge);
                r.Add((h, pr, lang ? tief <= pr : hoch >= pr));
            }
            return r;
        }

        /// <summary>
        /// Locks the indicator to the price chart panel and hides the default series without
        /// drawing zeros. It then subscribes to the Final and Historical layers, which OnRender
        /// fills with different parts.
        /// </summary>
        public Gefangen() : base(true)
        {
            DenyToChangePanel = true;
            Panel = "Chart";
            if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries s) { s.IsHidden = true; s.ShowZeroValue = false; }
            EnableCustomDrawing = true;
            DrawAbovePrice = false;
            SubscribeToDrawingEvents(DrawingLayouts.Final | DrawingLayouts.Historical);
        }

        /// <summary>
        /// Disposes any earlier timer so that initialising again leaves only one running. The first
        /// load starts after 2 s; the task from Laden is discarded because Laden handles its own
        /// errors.
        /// </summary>
        protected override void OnInitialize()
        {
            _timer?.Dispose();
            _timer = new Timer(_ => _ = Laden(), null, TimeSpan.FromSeconds(2),
                TimeSpan.FromMinutes(Math.Max(2, Minuten)));
        }
        protected override void OnDispose()
        {
            _timer?.Dispose(); _timer = null;
        }
        /// <summary>
        /// Empty because every value comes from Binance, not from chart bars.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value) { }

        // ------------------------------------------------------------------ Daten

        private static double Zahl(JsonElement x) => double.Parse(x.GetString(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Fetches up to 500 five-minute open interest samples; zusatz appends the time-window
        /// parameters. Samples are stored by timestamp, so overlapping pages overwrite entries
        /// instead of duplicating them. The JSON is parsed outside the lock, and only the writes
        /// hold it.
        /// </summary>
        private async Task OiHolen(string zusatz)
        {
            var text = await Web.GetStringAsync(
                $"{AdresseBinance}/futures/data/openInterestHist?symbol=BTCUSDT&period=5m&limit=500{zusatz}");
            using var doc = JsonDocument.Parse(text);
            lock (_lock)
                foreach (var e in doc.RootElement.EnumerateArray())
                    _oi[e.GetProperty("timestamp").GetInt64()] = Zahl(e.GetProperty("sumOpenInterest"));
        }

        // liefert die letzte Open-Time und wie viele Kerzen angekommen sind
        private async Task<(long Letzte, int Anzahl)> KerzenHolen(string zusatz)
        {
            // Fetches up to 1500 five-minute klines in the Binance kline array layout: 0 open
            // time, 2 high, 3 low, 4 close, 5 volume, 7 quote volume, 9 taker buy base volume.
            var text = await Web.GetStringAsync($"{AdresseBinance}/fapi/v1/klines" +
                $"?symbol=BTCUSDT&interval=5m&limit=1500{zusatz}");
            using var doc = JsonDocument.Parse(text);
            long letzte = 0; int n = 0;
            lock (_lock)
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    var zeit = e[0].GetInt64();
                    var vol = Zahl(e[5]);
                    // Quote volume divided by volume is the kline's average price. The taker share
                    // is taker buy volume divided by volume, for example 60 of 100 BTC gives 0.6.
                    _kerzen[zeit] = (vol > 0 ? Zahl(e[7]) / vol : Zahl(e[4]),
                        vol > 0 ? Zahl(e[9]) / vol : 0.5, Zahl(e[2]), Zahl(e[3]));
                    // After the loop, letzte holds the open time of the last array element, which
                    // Laden uses as the next page start.
                    letzte = zeit; n++;
                }
            return (letzte, n);
        }

        private async Task Laden()
        {
            // A second call while one is running returns without doing anything.
            if (Interlocked.Exchange(ref _laeuft, 1) == 1) return;
            try
            {
                // beim ersten Mal die letzten 30 Tage holen (der OI-Endpunkt laesst nur 500 aufs Mal zu)
                var jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Window start is 30 days minus ten minutes before now; the same bound trims old
                // entries in incremental runs.
                var start = jetzt - 30L * 24 * 3600 * 1000 + 600000;
                if (!_geladen)
                {
                    // Each page covers 500 × 5 = 2500 minutes, so 30 days (43200 minutes) take 18
                    // requests; the last end time is clamped to now.
                    for (var t = start; t < jetzt; t += 500 * Ms)
                        await OiHolen($"&startTime={t}&endTime={Math.Min(jetzt, t + 500 * Ms)}");
                    // Klines start one interval earlier because Rechnen looks up the kline opening
                    // 5 minutes before each sample.
                    var von = start - Ms;
                    // Pages forward from just after the last open time and stops on an empty page
                    // or on a page shorter than 1500; 30 days are about 8640 klines, about six
                    // pages.
                    while (von < jetzt)
                    {
                        var erg = await KerzenHolen($"&startTime={von}");
                        if (erg.Anzahl == 0) break;
                        von = erg.Letzte + Ms;
                        if (erg.Anzahl < 1500) break;
                    }
                    _geladen = true;
                }
                else
                {
                    // Incremental run: latest pages without time parameters are merged by key,
                    // then entries before the window are dropped, with klines kept one interval
                    // longer.
                    await OiHolen("");
                    await KerzenHolen("");
                    lock (_lock)
                    {
                        foreach (var k in _oi.Keys.Where(k => k < start).ToList()) _oi.Remove(k);
                        foreach (var k in _kerzen.Keys.Where(k => k < start - Ms).ToList()) _kerzen.Remove(k);
                    }
                }
                // Rechnen works on a copy outside the lock; only the swap of the result is locked.
                var karte = Rechnen();
                lock (_lock) _karte = karte;
            }
            catch (Exception x)
            {
                lock (_lock)
                {
                    // The last good result stays on screen with the error text added; with no
                    // result yet, an empty Karte carries the message. The text remains until a
                    // successful Rechnen replaces the Karte.
                    _karte ??= new Karte(); _karte.Fehler = "Binance nicht erreichbar: " + x.GetType().Name;
                }
            }
            finally { Interlocked.Exchange(ref _laeuft, 0); }
            // Redraw runs after both success and failure so that new data or the error appears.
            Neuzeichnen();
        }

        /// <summary>
        /// Walks consecutive open interest pairs. An increase is added to the level of that
        /// interval's kline, split by taker share. A decrease shrinks every level, and the old
        /// stock, of each side in proportion.
        /// </summary>
        private Karte Rechnen()
        {
            List<KeyValuePair<long, double>> oi;
            Dictionary<long, (double Schwerpunkt, double Taker, double Hoch, double Tief)> kerzen;
            lock (_lock)
            {
                oi = _oi.ToList();
                kerzen = new Dictionary<long, (double, double, double, double)>(_kerzen);
            }
            var k = new Karte { Stand = DateTime.Now, Punkte = oi.Count };
            // With fewer than two samples there is no difference to assign.
            if (oi.Count < 2) { k.Fehler = "Noch keine Daten von Binance"; return k; }
            var stufe = Math.Max(10, Stufe);
            // The stock before the window has no known price, so it is split evenly and never
            // placed on a level.
            k.AltLongs = k.AltShorts = oi[0].Value / 2;       // Startbestand nicht aufschluesselbar
            for (var i = 1; i < oi.Count; i++)
            {
                // Pairs not exactly 5 minutes apart are skipped, so a change across a data gap is
                // not assigned to one kline.
                if (oi[i].Key - oi[i - 1].Key != Ms) continue;
                // By the check above, this is the kline opening at the earlier sample, covering
                // the interval between the two samples.
                if (!kerzen.TryGetValue(oi[i].Key - Ms, out var w)) continue;
                var d = oi[i].Value - oi[i - 1].Value;
                if (d > 0)                                     // Neuanlagen in der Kerze
                {
                    // Example with bucket 200: 60130 / 200 = 300.65 rounds to 301, giving level
                    // 60200. Math.Round rounds halves to even, so 60100 maps to 60000.
                    var block = (int)Math.Round(w.Schwerpunkt / stufe) * stufe;   // Schwerpunkt der Kerze
                    // Example: an increase of 100 BTC with taker share 0.6 adds 60 to longs and 40
                    // to shorts at that level.
                    k.Longs[block] = (k.Longs.TryGetValue(block, out var a) ? a : 0) + d * w.Taker;
                    k.Shorts[block] = (k.Shorts.TryGetValue(block, out var b2) ? b2 : 0) + d * (1 - w.Taker);
                    if (!k.Erst.ContainsKey(block)) k.Erst[block] = oi[i].Key - Ms;
                }
                else if (d < 0)                                // Schliessungen treffen Alt und Neu gleich
                {
                    var rest = k.AltLongs + k.Longs.Values.Sum();
                    // Example: a drop of 50 with taker share 0.4 closes 30 long; with 300 long in
                    // total, f = 0.9 and every long level shrinks by 10 %. The clamp at 0 keeps
                    // values non-negative, and an empty side keeps f = 1.
                    var f = rest > 0 ? Math.Max(0, 1 - (-d) * (1 - w.Taker) / rest) : 1.0;
                    foreach (var s in k.Longs.Keys.ToList()) k.Longs[s] *= f;
                    k.AltLongs *= f;
                    rest = k.AltShorts + k.Shorts.Values.Sum();
                    f = rest > 0 ? Math.Max(0, 1 - (-d) * w.Taker / rest) : 1.0;
                    foreach (var s in k.Shorts.Keys.ToList()) k.Shorts[s] *= f;
                    k.AltShorts *= f;
                }
            }
            k.OiJetzt = oi[^1].Value;
            // Full kline history in time order, used by HebelLinien for the reached checks.
            k.Verlauf = kerzen.OrderBy(x => x.Key).Select(x => (x.Key, x.Value.Hoch, x.Value.Tief)).ToList();
            return k;
        }

        /// <summary>
        /// Called from the timer thread. It asks for a redraw of the price area when a chart is
        /// attached and ignores exceptions from the redraw call.
        /// </summary>
        private void Neuzeichnen()
        {
            try
            {
                if (ChartInfo?.PriceChartContainer != null)
                    RedrawChart(new RedrawArg(ChartInfo.PriceChartContainer.Region));
            }
            catch { }
        }

        /// <summary>
        /// Whole numbers with the de-AT thousands separator.
        /// </summary>
        private static string Btc(double v) => v.ToString("#,0", CultureInfo.GetCultureInfo("de-AT")) + " BTC";
        private static string Preis(double v) => v.ToString("#,0", CultureInfo.GetCultureInfo("de-AT"));

        // ------------------------------------------------------------------ Zeichnen

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            var ch = ChartInfo?.PriceChartContainer;
            if (ch == null) return;
            var reg = ch.Region;
            switch (layout)
            {
                case DrawingLayouts.Final:
                case DrawingLayouts.Historical:
                    // The data is always BTCUSDT, so other instruments only get a notice.
                    var name = (InstrumentInfo?.Instrument ?? "").ToUpperInvariant();
                    if (!name.Contains("BTC") && !name.Contains("XBT"))
                    {
                        ctx.DrawString("Gefangene Positionen: nur für Bitcoin", _klein, Color.Gray,
                            reg.Left + 8, reg.Top + 8);
                        return;
                    }
                    Karte k;
                    lock (_lock) k = _karte;
                    // No result yet, or no levels: shows the error or the loading text instead.
                    if (k == null || (k.Longs.Count == 0 && k.Shorts.Count == 0))
                    {
                        ctx.DrawString(k?.Fehler ?? "Gefangene Positionen: lade 30 Tage von Binance …",
                            _klein, Color.Gray, reg.Left + 8, reg.Top + 8);
                        return;
                    }
                    if (CurrentBar < 2) return;
                    // The close of bar CurrentBar − 1 decides which levels count as in loss.
                    var kurs = (double)GetCandle(CurrentBar - 1).Close;

                    var blau = Color.FromArgb(58, 141, 255);     // Longs = blau ueber dem Kurs
                    var orange = Color.FromArgb(255, 159, 28);     // Shorts = orange unter dem Kurs
                    // Longs entered above the current price and shorts entered below it are in
                    // loss.
                    var longs = k.Longs.Where(x => x.Key > kurs).ToList();
                    var shorts = k.Shorts.Where(x => x.Key < kurs).ToList();
                    // Bar width is scaled to the largest in-loss level, or to all levels when
                    // those in profit are shown too.
                    var max = Math.Max(longs.Select(x => x.Value).DefaultIfEmpty(0).Max(),
                                       shorts.Select(x => x.Value).DefaultIfEmpty(0).Max());
                    if (PlusZeigen)               // Skala auf alle Blöcke, damit nichts ausserhalb verschwindet
                        max = Math.Max(k.Longs.Values.DefaultIfEmpty(0).Max(), k.Shorts.Values.DefaultIfEmpty(0).Max());
                    var x0 = reg.Left + Abstand;
                    var stufe = Math.Max(10, Stufe);

                    // Skips empty values and prices outside the visible range. Bar height is the
                    // pixel span of one bucket minus 1, at least 2. Width is proportional: with
                    // Breite 170, a value of 300 against a max of 600 gives 85 px. Only in-loss
                    // bars of at least 60 % of max and 9 px height get a BTC label.
                    void Block(double preis, double wert, Color farbe, bool minus)
                    {
                        if (max <= 0 || wert <= 0 || preis < (double)ch.Low || preis > (double)ch.High) return;
                        var y = ch.GetYByPrice((decimal)preis, false);
                        var h = Math.Max(2, Math.Abs(ch.GetYByPrice((decimal)(preis + stufe), false) - y) - 1);
                        var w = Math.Max(1, (int)(Breite * wert / max));
                        ctx.FillRectangle(Color.FromArgb(minus ? 170 : 45, farbe), new Rectangle(x0, y - h / 2, w, h));
                        if (minus && wert >= max * 0.6 && h >= 9)
                            ctx.DrawString(Btc(wert), _zahl, Color.FromArgb(235, 235, 235), x0 + w + 4, y - 7);
                    }

                    // Hebel-Linien am groessten gefangenen Block je Seite: Wo wuerden die im Minus
                    // befindlichen Positionen liquidiert, wenn der Preis dorthin zurueckkehrt?
                    void HebelZeichne(List<KeyValuePair<int, double>> seite, bool lang, Color farbe)
                    {
                        if (seite.Count == 0) return;
                        // Only the largest level of each side gets lines; reached lines are drawn
                        // dashed and faint, pending ones dotted and stronger.
                        var block = seite.OrderByDescending(x => x.Value).First().Key;
                        foreach (var (h, preis, erreicht) in HebelLinien(k, block, lang))
                        {
                            if (preis < (double)ch.Low || preis > (double)ch.High) continue;
                            var y = ch.GetYByPrice((decimal)preis, false);
                            var stift = new RenderPen(Color.FromArgb(erreicht ? 70 : 190, farbe), 1f,
                                erreicht ? DashStyle.Dash : DashStyle.Dot);
                            ctx.DrawLine(stift, x0, y, reg.Right, y);
                        }
                    }

                    // The Final pass draws bars and lines only; labels and the box come from the
                    // Historical pass.
                    if (layout == DrawingLayouts.Final)
                    {
                        foreach (var x in k.Longs) if (x.Key > kurs) Block(x.Key, x.Value, blau, true);
                        else if (PlusZeigen) Block(x.Key, x.Value, blau, false);
                        foreach (var x in k.Shorts) if (x.Key < kurs) Block(x.Key, x.Value, orange, true);
                        else if (PlusZeigen) Block(x.Key, x.Value, orange, false);
                        if (HebelZeigen)
                        {
                            HebelZeichne(longs, true, blau);
                            HebelZeichne(shorts, false, orange);
                        }
                        return;
                    }

                    // Beschriftung der Hebel-Linien bei HebelText % der Chartbreite;
                    // ueberlappende Etiketten werden nach unten verschoben.
                    if (HebelZeigen)
                    {
                        var link = reg.Left + (int)(reg.Width * Math.Max(5, Math.Min(90, HebelText)) / 100.0);
                        var etiketten = new List<(int Y, string Text, Color Farbe)>();
                        foreach (var (seite, lang, farbe) in new[] { (shorts, false, orange), (longs, true, blau) })
                        {
                            if (seite.Count == 0) continue;
                            var block = seite.OrderByDescending(x => x.Value).First().Key;
                            foreach (var (h, preis, erreicht) in HebelLinien(k, block, lang))
                            {
                                // Labels are drawn only for lines not yet reached that lie within
                                // the visible range.
                                if (erreicht || preis < (double)ch.Low || preis > (double)ch.High) continue;
                                etiketten.Add((ch.GetYByPrice((decimal)preis, false),
                                    $"{(lang ? "Longs" : "Shorts")} {Preis(block)} · {h}× ≈ {Preis(preis)}", farbe));
                            }
                        }
                        var gesetzt = new List<int>();
                        // Sorted top to bottom. Each label starts 8 px above its line and moves
                        // down in 15 px steps until it is at least 15 px from every placed label.
                        foreach (var (y0, text, farbe) in etiketten.OrderBy(x => x.Y))
                        {
                            var y = y0 - 8;
                            while (gesetzt.Any(b => Math.Abs(b - y) < 15)) y += 15;
                            gesetzt.Add(y);
                            var breite = ctx.MeasureString(text, _zahl).Width + 8;
                            ctx.FillRectangle(Color.FromArgb(220, 12, 12, 12), new Rectangle(link, y, breite, 15));
                            ctx.DrawRectangle(new RenderPen(Color.FromArgb(150, farbe), 1f), new Rectangle(link, y, breite, 15));
                            ctx.DrawString(text, _zahl, farbe, link + 4, y + 1);
                        }
                    }

                    if (!KastenZeigen) return;
                    // Kasten mit den Zahlen
                    double Summe(List<KeyValuePair<int, double>> s) => s.Sum(x => x.Value);
                    // BTC-weighted average level, 0 for an empty side.
                    double Schnitt(List<KeyValuePair<int, double>> s)
                        => Summe(s) > 0 ? s.Sum(x => x.Key * x.Value) / Summe(s) : 0;
                    var zeilen = new List<(string Text, RenderFont Font, Color Farbe)>
                    {
                        ($"Gefangene Positionen · Schätzung · Stand {k.Stand:HH:mm}", _fett, Color.White),
                        ($"Longs im Minus: {Btc(Summe(longs))} · Einstieg im Schnitt {Preis(Schnitt(longs))}", _klein, blau),
                        ($"Shorts im Minus: {Btc(Summe(shorts))} · Einstieg im Schnitt {Preis(Schnitt(shorts))}", _klein, orange),
                    };
                    if (longs.Count > 0)
                    {
                        var b = longs.OrderByDescending(x => x.Value).First();
                        zeilen.Add(("Größter Block Longs: " + Preis(b.Key) + " · " + Btc(b.Value), _klein, Color.LightGray));
                    }
                    if (shorts.Count > 0)
                    {
                        var b = shorts.OrderByDescending(x => x.Value).First();
                        zeilen.Add(("Größter Block Shorts: " + Preis(b.Key) + " · " + Btc(b.Value), _klein, Color.LightGray));
                    }
                    // Sums every level, including those in profit, but not the old stock.
                    var gefangen = k.Longs.Values.Sum() + k.Shorts.Values.Sum();
                    if (HebelZeigen)
                    {
                        // Groesster Block je Seite
                        foreach (var (seite, lang, farbe) in new[] { (shorts, false, orange), (longs, true, blau) })
                        {
                            if (seite.Count == 0) continue;
                            var block = seite.OrderByDescending(x => x.Value).First().Key;
                            var liste = string.Join(" · ",
                                HebelLinien(k, block, lang).Select(x => $"{x.Hebel}× {Preis(x.Preis)}" + (x.Erreicht ? " erreicht" : "")));
                            zeilen.Add(($"Hebel {(lang ? "Longs" : "Shorts")} {Preis(block)}: {liste}", _klein, farbe));
                        }
                    }
                    // Example: 20,000 BTC on levels against 80,000 BTC of open interest shows 25
                    // %.
                    if (k.OiJetzt > 0)
                        zeilen.Add(($"Binance OI {Btc(k.OiJetzt)} · davon {gefangen / k.OiJetzt * 100:0} % in 30 Tagen entstanden", _klein, Color.Gray));
                    // An error from a failed reload appears here while the older result is still
                    // drawn.
                    if (!string.IsNullOrEmpty(k.Fehler)) zeilen.Add((k.Fehler, _klein, Color.Orange));

                    // Box width follows the widest line plus 10 px; each row is 17 px high.
                    var breite2 = zeilen.Max(z => ctx.MeasureString(z.Text, z.Font).Width) + 10;
                    var hoehe = zeilen.Count * 17 + 6;
                    var box = new Rectangle(KastenRechts ? reg.Right - breite2 - KastenAbstandSeite : reg.Left + KastenAbstandSeite, reg.Top + KastenAbstandOben, breite2, hoehe);
                    ctx.FillRectangle(Color.FromArgb(235, 12, 12, 12), box);
                    ctx.DrawRectangle(new RenderPen(blau, 1f), box);
                    for (var i = 0; i < zeilen.Count; i++)
                        ctx.DrawString(zeilen[i].Text, zeilen[i].Font, zeilen[i].Farbe, box.Left + 5, box.Top + 3 + i * 17);
                    break;
            }
        }
    }
}
