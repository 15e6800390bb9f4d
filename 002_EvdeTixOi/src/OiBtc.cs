/*
 * Polls BTCUSDT open interest from an exchange API on a timer, keeps a timestamped 5-minute
 * history plus a live value, and turns each candle's change in open interest into one of four
 * histogram series, chosen by the OI direction and the candle color. A thread-pool timer runs
 * Laden, which fills the shared sorted history through Holen and then recalculates either every
 * bar or only the running one. OnCalculate and Neu read that history through OiBei under the same
 * lock. OnRender draws a summary box from a snapshot of the shared fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace EvdeTix.Oi
{
    // OI als Balken UNTER den Kerzen: kräftig grün/rot = NEUE Käufer/Verkäufer
    // (OI + und Kerze grün bzw. OI + und Kerze rot), blass grün/rot = Positionen werden
    // geschlossen (OI − und Kerze grün/rot). Aktueller Stand im Kasten links.
    // Quelle: Binance Futures BTCUSDT, frei, ohne Key (5-minütlich, 30 Tage Historie).
    [DisplayName("EvdeTix OI (BTC, Binance)"), Category("Order Flow")]
    public class OiBtc : Indicator
    {
        [DisplayName("1. Kasten zeigen (Balken: kräftig grün neue Käufer, kräftig rot neue Verkäufer, blass = Positionen schließen)")]
        public bool KastenZeigen { get; set; } = true;

        [DisplayName("2. Neu laden alle (Sekunden)")]
        public int Sekunden { get; set; } = 60;

        [DisplayName("3. Adresse Binance Futures")]
        public string AdresseBinance { get; set; } = "https://fapi.binance.com";

        // live = aktuelle OI aus /openInterest · _oi = 5-min-Historie aus openInterestHist
        private const long Ms = 5 * 60 * 1000L;
        /// <summary>
        /// Live OI and its server timestamp in Unix ms; _stand holds the local clock time of the
        /// last successful load and is shown as HH:mm.
        /// </summary>
        private double _live;
        private long _liveZeit;
        private DateTime _stand;
        private string _fehler;
        /// <summary>
        /// Stays false until the whole 30-day backfill succeeds, so every run repeats the backfill
        /// until then.
        /// </summary>
        private bool _geladen;
        /// <summary>
        /// A 0/1 flag swapped atomically, so a timer tick that overlaps a running load returns
        /// instead of loading in parallel.
        /// </summary>
        private int _laeuft;
        private Timer _timer;
        /// <summary>
        /// Guards the history and the live and status fields, which the timer thread writes while
        /// calculation and rendering read them.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by each point's Unix ms timestamp; assigning by key overwrites duplicates, so
        /// overlapping fetches never store a point twice.
        /// </summary>
        private readonly SortedList<long, double> _oi = new SortedList<long, double>();

        /// <summary>
        /// Neu sets at most one of the four series per bar: the first two get positive OI changes,
        /// the two closing series get negative ones.
        /// </summary>
        private readonly ValueDataSeries _kaeufer = new ValueDataSeries("Neue Käufer") { VisualType = VisualMode.Histogram, RenderColor = Color.FromArgb(0, 200, 110), ShowZeroValue = false };
        private readonly ValueDataSeries _verkaeufer = new ValueDataSeries("Neue Verkäufer") { VisualType = VisualMode.Histogram, RenderColor = Color.FromArgb(230, 60, 60), ShowZeroValue = false };
        private readonly ValueDataSeries _shorts = new ValueDataSeries("Shorts schließen") { VisualType = VisualMode.Histogram, RenderColor = Color.FromArgb(110, 150, 120), ShowZeroValue = false };
        private readonly ValueDataSeries _longs = new ValueDataSeries("Longs schließen") { VisualType = VisualMode.Histogram, RenderColor = Color.FromArgb(150, 105, 105), ShowZeroValue = false };

        private readonly RenderFont _klein = new RenderFont("Arial", 9.5f);
        private readonly RenderFont _fett = new RenderFont("Arial", 10f, FontStyle.Bold);
        /// <summary>
        /// One client shared by all instances; a request that takes longer than 25 s throws and
        /// ends up in Laden's catch.
        /// </summary>
        private static readonly HttpClient Web = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        public OiBtc()
            : base(enableCustomDrawing: true)
        {
            Panel = IndicatorDataProvider.NewPanel;
            // The first slot is replaced, so the buyers series becomes the indicator's main
            // series.
            DataSeries[0] = _kaeufer;
            DataSeries.Add(_verkaeufer);
            DataSeries.Add(_shorts);
            DataSeries.Add(_longs);
            // Copies each RenderColor into the WPF Color property so both color settings match.
            foreach (var v in new[] { _kaeufer, _verkaeufer, _shorts, _longs })
                v.Color = System.Windows.Media.Color.FromArgb(v.RenderColor.A, v.RenderColor.R, v.RenderColor.G, v.RenderColor.B);
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        protected override void OnInitialize()
        {
            _timer?.Dispose();
            // The first load runs about one second after initialization, and the period is fixed
            // here: Sekunden = 5 gives 20 s. Later changes to Sekunden take effect only when
            // OnInitialize runs again.
            _timer = new Timer(f => Laden(), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(Math.Max(20, Sekunden)));
        }

        protected override void OnDispose() { _timer?.Dispose(); _timer = null; }

        /// <summary>
        /// The numbers arrive as JSON strings and are parsed with the invariant culture, so the
        /// decimal point is read correctly whatever the machine's locale.
        /// </summary>
        private static double Zahl(JsonElement x) =>
            double.Parse(x.GetString(), CultureInfo.InvariantCulture);

        private async Task Holen(string zusatz)
        {
            using var doc = JsonDocument.Parse(await Web.GetStringAsync(
                AdresseBinance + "/futures/data/openInterestHist?symbol=BTCUSDT&period=5m&limit=500" + zusatz));
            lock (_lock)
                foreach (var z in doc.RootElement.EnumerateArray())
                    _oi[z.GetProperty("timestamp").GetInt64()] = Zahl(z.GetProperty("sumOpenInterest"));
        }

        private async Task Laden()
        {
            // A non-zero old value means another run still holds the flag.
            if (Interlocked.Exchange(ref _laeuft, 1) == 1) return;
            bool neu = false;
            try
            {
                long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (!_geladen)
                {
                    // Historie: 30 Tage in Happen (500 Stück × 5 min = 41 h pro Anfrage)
                    long von = jetzt - 30L * 86400000 + 10 * 60000;
                    for (long t = von; t < jetzt; t += 500L * Ms)
                        await Holen($"&startTime={t}&endTime={Math.Min(jetzt, t + 500L * Ms)}");
                    // Reached only if every chunk succeeded; an exception in any chunk skips this
                    // line, so the next tick starts the backfill again.
                    _geladen = true;
                    neu = true;
                }
                else
                {
                    // Because stored keys are overwritten rather than added, the count grows only
                    // when a new timestamp arrives.
                    int vorher; lock (_lock) vorher = _oi.Count;
                    await Holen("");                         // nur das Neueste
                    lock (_lock) neu = _oi.Count != vorher;  // neue 5-min-Werte: alle Balken neu bestimmen
                }
                // The live request follows the history in both branches; if it fails, the history
                // already stored is kept and only the error text is set.
                using var doc = JsonDocument.Parse(await Web.GetStringAsync(
                    AdresseBinance + "/fapi/v1/openInterest?symbol=BTCUSDT"));
                lock (_lock)
                {
                    _live = Zahl(doc.RootElement.GetProperty("openInterest"));
                    _liveZeit = doc.RootElement.GetProperty("time").GetInt64();
                    _stand = DateTime.Now;
                    _fehler = null;
                }
            }
            catch (Exception e) { lock (_lock) _fehler = "Binance nicht erreichbar: " + e.GetType().Name; }
            finally { Interlocked.Exchange(ref _laeuft, 0); }
            // Runs after the flag is released, so a slow redraw never blocks the next load;
            // failures here are ignored.
            try
            {
                if (neu) RecalculateValues();   // alle Balken mit dem frischen OI neu bestimmen
                else Neu(CurrentBar - 1);       // sonst tickt nur die laufende Kerze
                if (ChartInfo?.PriceChartContainer != null)
                    RedrawChart(new RedrawArg(Container?.Region ?? ChartInfo.PriceChartContainer.Region));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Relabels the candle time as UTC without shifting the clock value.
        /// </summary>
        private static long Ms1970(DateTime t) =>
            new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        // OI zu einem Zeitpunkt: bei der laufenden Kerze der Live-Wert (frischer als die 5-min-Historie)
        private double? OiBei(long t, bool live)
        {
            lock (_lock)
            {
                // The live value is used only for the running candle, and only if its server time
                // is at most 5 minutes older than t.
                if (live && _live > 0 && _liveZeit >= t - Ms) return _live;
                if (_oi.Count == 0 || t < _oi.Keys[0]) return null;
                int lo = 0, hi = _oi.Count - 1;          // letzter Wert am oder vor t
                // Taking the upper middle keeps the loop moving when hi = lo + 1. Keys 0, 300000,
                // 600000 and t = 450000: m = 1 gives lo = 1, then m = 2 gives hi = 1, so index 1
                // is returned.
                while (lo < hi) { int m = (lo + hi + 1) / 2; if (_oi.Keys[m] <= t) lo = m; else hi = m - 1; }
                return _oi.Values[lo];
            }
        }

        private void Neu(int bar)
        {
            // CurrentBar counts the bars, so valid indices run from 0 to CurrentBar − 1.
            if (bar < 0 || bar >= CurrentBar) return;
            _kaeufer[bar] = 0; _verkaeufer[bar] = 0; _shorts[bar] = 0; _longs[bar] = 0;
            var c = GetCandle(bar);
            long t = Ms1970(c.Time);
            bool laufend = bar == CurrentBar - 1;
            // A closed candle ends where the next one opens; the running candle ends now, so the
            // live value can apply.
            long n = laufend ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : Ms1970(GetCandle(bar + 1).Time);
            double? an = OiBei(t, false), aus = OiBei(n, laufend);
            // If either end is missing, the bar stays at zero, which ShowZeroValue = false hides.
            if (an == null || aus == null) return;
            // OI 80,000 at the open and 80,120 at the end on a green candle gives _kaeufer = 120;
            // 79,950 on a red candle gives _longs = −50.
            decimal d = (decimal)(aus.Value - an.Value);
            bool gruen = c.Close >= c.Open;                       // Kerze grün: Close ≥ Open
            if (d >= 0m)
            {
                if (gruen) _kaeufer[bar] = d; else _verkaeufer[bar] = d;   // OI+ / Close+ → Käufer / Verkäufer
            }
            else
            {
                if (gruen) _shorts[bar] = d; else _longs[bar] = d;        // OI− / Close+ → Short zu / OI− / Close− → Long zu
            }
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            Neu(bar);                                              // laufende Kerze: OI wächst noch
            // The previous bar was last computed as the running candle with live OI and the
            // current time, so it is recomputed with its real end time once a new bar opens.
            if (bar > 0) Neu(bar - 1);
        }

        private static string Btc(double v, string f = "#,0") =>
            v.ToString(f, CultureInfo.GetCultureInfo("de-AT")).Replace("-", "−") + " BTC";

        /// <summary>
        /// The negative section supplies its own minus, so no second sign appears; zero uses the
        /// first section and gives "+0,0 %".
        /// </summary>
        private static string Pz(double v) =>
            v.ToString("+0.0;−0.0", CultureInfo.GetCultureInfo("de-AT")) + " %";

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            if (!KastenZeigen || Container == null) return;
            try { Kasten(ctx); }
            catch (Exception e)
            {
                try { ctx.DrawString("EvdeTix OI Kasten: " + e.GetType().Name + " " + e.Message, _klein, Color.Orange,
                    Container.Region.Left + 6, Container.Region.Top + 18); } catch (Exception) { }
            }
        }

        private void Kasten(RenderContext ctx)
        {
            var region = Container.Region;
            string sym = (InstrumentInfo?.Instrument ?? "").ToUpperInvariant();
            var zeilen = new List<(string t, RenderFont f, Color c)>();
            // Only instrument names containing BTC or XBT get data lines, because the source is
            // always BTCUSDT.
            if (!sym.Contains("BTC") && !sym.Contains("XBT"))
                zeilen.Add(("EvdeTix OI: nur für Bitcoin (Binance BTCUSDT)", _klein, Color.Gray));
            else
            {
                double live; string fehler; DateTime stand; int anzahl;
                // Copied under the lock so one frame shows a consistent state even while a load is
                // writing.
                lock (_lock) { live = _live; fehler = _fehler; stand = _stand; anzahl = _oi.Count; }
                long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string Marktwert(long ms)
                {
                    var a = OiBei(jetzt - ms, false);
                    // With live at 80,800 and 80,000 an hour ago this gives "+1,0 %"; it gives "–"
                    // when no history exists for that time.
                    return a != null && a.Value > 0 ? Pz((live / a.Value - 1) * 100) : "–";
                }
                if (live > 0)
                    zeilen.Add(($"OI Binance {Btc(live)} · 1 h {Marktwert(60 * 60000L)} · 4 h {Marktwert(240 * 60000L)} · 24 h {Marktwert(1440 * 60000L)} · {stand:HH:mm}",
                        _fett, Color.FromArgb(120, 180, 255)));
                else if (anzahl == 0)
                    zeilen.Add(("lade 30 Tage von Binance …", _klein, Color.Gray));
                if (CurrentBar > 1)
                {
                    int b = CurrentBar - 1;
                    // Only one series is non-zero, so the sum is that bar's signed OI change.
                    double wert = (double)(_kaeufer[b] + _verkaeufer[b] + _shorts[b] + _longs[b]);
                    string art = _kaeufer[b] != 0 ? "neue Käufer" : _verkaeufer[b] != 0 ? "neue Verkäufer"
                               : _shorts[b] != 0 ? "eher schließen Shorts" : _longs[b] != 0 ? "eher schließen Longs" : "noch keine Daten";
                    zeilen.Add(($"Diese Kerze: {(wert >= 0 ? "+" : "")}{Btc(wert)} · {art}", _klein, Color.LightGray));
                }
                if (fehler != null) zeilen.Add((fehler, _klein, Color.Orange));
            }
            int breite = zeilen.Max(z => ctx.MeasureString(z.t, z.f).Width) + 10;
            int hoehe = zeilen.Count * 16 + 6;
            // im kleinen Indikatorbereich nach oben ausweichen, falls der Kasten mit Abstand nicht in den Bereich passt
            int o = region.Top + 18 + hoehe <= region.Bottom - 2 ? region.Top + 18 : region.Top + 2;
            var flaeche = new Rectangle(region.Left + 6, o, breite, hoehe);
            ctx.FillRectangle(Color.FromArgb(225, 12, 12, 12), flaeche);
            ctx.DrawRectangle(new RenderPen(Color.FromArgb(120, 180, 255), 1f), flaeche);
            for (int i = 0; i < zeilen.Count; i++)
                ctx.DrawString(zeilen[i].t, zeilen[i].f, zeilen[i].c, flaeche.Left + 5, flaeche.Top + 3 + i * 16);
        }
    }
}
