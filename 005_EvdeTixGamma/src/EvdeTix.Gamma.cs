/*
 * Fetches Bitcoin option summaries from Deribit on a timer, turns them into Black-Scholes dollar
 * gamma per strike (calls positive, puts negative), and draws the result on the price chart as
 * horizontal bars, wall and flip lines, and a text box. A second timer pulls open interest,
 * funding and a one-hour price change from Binance futures. Both timer paths store their snapshot
 * under _lock and request a redraw, and OnRender takes those snapshots under the same lock.
 * OnCalculate keeps per-bar session VWAP sums. Once per closed candle it logs strikes that the
 * price crosses or touches into a diary, which is scored later and appended to a CSV file in the
 * Documents folder. Hit rates read from a text file in that folder are shown in the box, matched
 * by chart timeframe, crossing kind and volume class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;

namespace EvdeTix.Gamma
{
    /// <summary>
    /// Bitcoin-Optionen von Deribit.
    /// Berechnet das Gamma je Strike und zeichnet es in den Chart.
    /// Grün heißt, der Markt kauft beim Fallen und verkauft beim Steigen,
    /// er bremst. Rot heißt, der Markt jagt den Preis, er treibt an.
    /// </summary>
    [DisplayName("EvdeTix Gamma (BTC, Deribit)")]
    [Category("Order Flow")]
    public class GammaBtc : Indicator
    {
        /// <summary>
        /// One option contract that passed the filters in Rechnen. Iv is the mark volatility as a
        /// fraction (a quote of 50 becomes 0.5), T is the time to expiry in years, and Oi is the
        /// open interest.
        /// </summary>
        private sealed class Option
        {
            public decimal Strike;
            public bool Call;
            public double Oi;
            public double Iv;
            public double T;
            public DateTime Verfall;
        }

        /// <summary>
        /// Outcome of one Deribit load. JeStrike maps each strike to call dollar gamma minus put
        /// dollar gamma for a 1 % move, and Gesamt is their sum. CallWand and PutWand are the
        /// strikes with the largest summed call and put values. Flip is the interpolated price
        /// where total gamma changes sign, or null when none lies within ±25 % of Spot. Fehler is
        /// set on an empty or failed load.
        /// </summary>
        private sealed class Ergebnis
        {
            public DateTime Stand;
            public double Spot;
            public double Gesamt;
            public decimal CallWand;
            public decimal PutWand;
            public double? Flip;
            public DateTime NaechsterVerfall;
            public int Anzahl;
            public string Fehler;
            public Dictionary<decimal, double> JeStrike = new();
        }

        /// <summary>
        /// One client shared by all instances and both timers; a request taking longer than 20
        /// seconds throws and lands in the callers' catch blocks.
        /// </summary>
        private static readonly HttpClient Web = new()
        {
            Timeout = TimeSpan.FromSeconds(20),
        };

        /// <summary>
        /// Binance snapshot; Oi1h, Oi4h, Kurs1h and Funding are percentages. When a request fails,
        /// Fehler is set and any number not yet filled stays zero.
        /// </summary>
        private sealed class Markt
        {
            public double Oi1h, Oi4h, Kurs1h, Funding;
            public DateTime Stand;
            public string Fehler;
        }

        /// <summary>
        /// Diary entry for a strike crossed or touched by a closed candle. Hoch means the move came
        /// from below, and NurBeruehrt means only the wick reached the strike. Volumen and Schnitt
        /// hold the candle volume and the 20-candle average at that time. Ergebnis stays null until
        /// the entry is scored.
        /// </summary>
        private sealed class Eintrag
        {
            public DateTime ZeitUtc;
            public decimal Strike;
            public double GammaMio;
            public bool Hoch, NurBeruehrt;
            public decimal Volumen, Schnitt;
            public string Ergebnis;
        }

        /// <summary>
        /// Static, so every instance of the indicator in this process serializes its appends to the
        /// shared CSV file and its check for a missing header.
        /// </summary>
        private static readonly object DateiLock = new();

        /// <summary>
        /// Latest gamma result. The load timer replaces it or attaches an error text to it, and
        /// rendering and the diary read it; all of these go through _lock.
        /// </summary>
        private Ergebnis _erg;
        private Markt _markt;
        private Timer _timer;
        private Timer _timerMarkt;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange while a Deribit load runs, so a tick arriving mid-load
        /// returns at once; _laeuftMarkt does the same for Binance.
        /// </summary>
        private int _laeuft;
        private int _laeuftMarkt;
        /// <summary>
        /// Most recently scored diary entry, shown in the box.
        /// </summary>
        private Eintrag _letzter;
        private readonly object _lock = new();
        /// <summary>
        /// Diary entries not yet scored; Tagebuch keeps at most one per strike.
        /// </summary>
        private readonly List<Eintrag> _offen = new();
        /// <summary>
        /// Hit-rate table, keyed by the first three fields of a file row joined with '|' (for
        /// example timeframe|kind|volume), holding case count, run-through count and reversal
        /// count.
        /// </summary>
        private Dictionary<string, (int n, int durch, int gedreht)> _tq = new();
        private string _tqStand = "";
        /// <summary>
        /// _startBar is the first closed bar the diary may log after a recalculation; _bisBar is
        /// the last closed bar already handed to the diary.
        /// </summary>
        private int _startBar = -1;
        private int _bisBar = -1;
        /// <summary>
        /// Session-cumulative volume, price×volume and price²×volume, indexed by bar; VwapJetzt
        /// reads the last slot.
        /// </summary>
        private readonly List<decimal> _sv = new();
        private readonly List<decimal> _spv = new();
        private readonly List<decimal> _sp2v = new();

        /// <summary>
        /// Rechnen skips options expiring later than this many days from now.
        /// </summary>
        [DisplayName("1. Verfall bis (Tage)")]
        public int Tage { get; set; } = 30;
        /// <summary>
        /// Read only when the timer is created in OnInitialize, and floored at 2 minutes there.
        /// </summary>
        [DisplayName("2. Neu laden alle (Minuten)")]
        public int Minuten { get; set; } = 10;
        [DisplayName("3. Breite Gamma-Profil (Pixel)")]
        public int Breite { get; set; } = 140;
        [DisplayName("4. Abstand vom rechten Rand (Pixel, Platz fuer das Orderbuch)")]
        public int Abstand { get; set; } = 175;
        [DisplayName("5. Kasten zeigen")]
        public bool KastenZeigen { get; set; } = true;
        [DisplayName("6. Zusammenspiel zeigen (Gamma, VWAP, Orderbuch)")]
        public bool ZusammenspielZeigen { get; set; } = true;
        /// <summary>
        /// Percent of the strike price: 0.15 at strike 60000 gives a window of ±90 around the
        /// strike for VWAP and order-book matches.
        /// </summary>
        [DisplayName("7. Zusammenspiel: Abstand in % vom Preis")]
        public decimal Toleranz { get; set; } = 0.15m;
        [DisplayName("8. Zusammenspiel: grosse Order ab (BTC)")]
        public decimal GrosseOrder { get; set; } = 100;
        [DisplayName("9. Open Interest und Funding zeigen (Binance)")]
        public bool OiZeigen { get; set; } = true;
        [DisplayName("10. Gamma-Tagebuch schreiben")]
        public bool TagebuchZeigen { get; set; } = true;
        /// <summary>
        /// Chart-time minutes between logging an entry and scoring it.
        /// </summary>
        [DisplayName("11. Tagebuch: auswerten nach (Minuten)")]
        public int Auswertung { get; set; } = 30;
        /// <summary>
        /// Strikes below this percentage of the largest absolute strike value are neither logged
        /// nor offered as the nearest mark.
        /// </summary>
        [DisplayName("12. Tagebuch: nur Strikes ab % vom groessten Balken")]
        public int TagebuchMin { get; set; } = 25;
        [DisplayName("13. Kasten links unten (sonst rechts unten)")]
        public bool KastenLinks { get; set; } = true;
        [DisplayName("14. Kasten: Abstand vom Rand (Pixel, z. B. 280 neben dem Market-Profile-Kasten)")]
        public int KastenRand { get; set; } = 8;
        [DisplayName("15. Trefferquote zeigen (aus der Beweis-Maschine)")]
        public bool TrefferquoteZeigen { get; set; } = true;
        [DisplayName("16. Adresse Deribit")]
        public string AdresseDeribit { get; set; } = "https://www.deribit.com";
        [DisplayName("17. Adresse Binance Futures")]
        public string AdresseBinance { get; set; } = "https://fapi.binance.com";

        /// <summary>
        /// Hides the default data series and its zero values, since nothing is plotted as a series;
        /// all output comes from OnRender, which is subscribed to the final drawing layout.
        /// </summary>
        public GammaBtc() : base(true)
        {
            DenyToChangePanel = true;
            Panel = "Chart";
            if (DataSeries.Count > 0)
                if (DataSeries[0] is ValueDataSeries v) { v.IsHidden = true; v.ShowZeroValue = false; }
            EnableCustomDrawing = true;
            DrawAbovePrice = false;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        /// <summary>
        /// Disposes existing timers first so a re-initialization does not leave a second pair
        /// running. Deribit loads start after 1 s and repeat every Minuten (at least 2); Binance
        /// loads start after 3 s and repeat every 2 minutes. The returned tasks are discarded
        /// because Laden and LadenMarkt catch their own errors.
        /// </summary>
        protected override void OnInitialize()
        {
            _timer?.Dispose();
            _timer = new Timer(_ => _ = Laden(), null, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(Math.Max(2, Minuten)));
            _timerMarkt?.Dispose();
            _timerMarkt = new Timer(_ => _ = LadenMarkt(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(2));
        }

        /// <summary>
        /// Stops both timers and clears the references, so no new loads start once the indicator is
        /// removed.
        /// </summary>
        protected override void OnDispose()
        {
            _timer?.Dispose();
            _timer = null;
            _timerMarkt?.Dispose();
            _timerMarkt = null;
        }

        /// <summary>
        /// Adds each candle's volume profile to the running session sums, then hands the previous
        /// candle, now closed, to the diary exactly once.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            // Bar 0 means a full recalculation, so all sums and open diary entries are dropped.
            // _startBar is set from CurrentBar at that moment, so the diary runs only from there
            // on and history is not logged.
            if (bar == 0)
            {
                _sv.Clear(); _spv.Clear(); _sp2v.Clear();
                _offen.Clear();
                _startBar = CurrentBar - 1;
                _bisBar = -1;
            }
            var c = GetCandle(bar);
            // Sums over every price level of the candle. Two levels of 100×2 and 102×2 give sumPV
            // 404, sumP2V 40808 and sumV 4.
            decimal sumPV = 0, sumP2V = 0, sumV = 0;
            var levels = c.GetAllPriceLevels();
            if (levels != null)
                foreach (var lvl in levels)
                {
                    sumPV += lvl.Price * lvl.Volume;
                    sumP2V += lvl.Price * lvl.Price * lvl.Volume;
                    sumV += lvl.Volume;
                }
            // Without level data, the whole candle volume is placed at the typical price; high
            // 103, low 97 and close 100 give 100.
            if (sumV <= 0 && c.Volume > 0)
            {
                // ohne Volumenaufschlüsselung: typischer Preis der Kerze
                var tp = (c.High + c.Low + c.Close) / 3m;
                sumPV = tp * c.Volume; sumP2V = tp * tp * c.Volume; sumV = c.Volume;
            }
            // On a new session the running sums restart at this bar's values; otherwise they add
            // to the previous bar's. The lists are padded so the bar index can be written
            // directly, and recalculating the same live bar overwrites its slot instead of adding
            // twice.
            bool neueSitzung = bar == 0 || IsNewSession(bar);
            while (_sv.Count <= bar) { _sv.Add(0); _spv.Add(0); _sp2v.Add(0); }
            _sv[bar] = (neueSitzung ? 0 : _sv[bar - 1]) + sumV;
            _spv[bar] = (neueSitzung ? 0 : _spv[bar - 1]) + sumPV;
            _sp2v[bar] = (neueSitzung ? 0 : _sp2v[bar - 1]) + sumP2V;
            // abgeschlossene Kerze auswerten, genau einmal je Balken
            if (bar - 1 > _bisBar)
            {
                // _bisBar advances before the diary call, so further updates of the live bar, or
                // an exception inside Tagebuch, never evaluate the same closed candle again.
                _bisBar = bar - 1;
                // bar >= 2 is required because Tagebuch also reads the candle before b. Exceptions
                // are swallowed so a diary problem cannot stop the calculation.
                if (TagebuchZeigen && bar - 1 >= _startBar && bar >= 2)
                    try { Tagebuch(bar - 1); }
                    catch (Exception) { }
            }
        }

        /// <summary>VWAP und Streuung seit Sitzungsbeginn, aus den kumulierten
        /// Mittelwerten berechnet (Var = E[x²] − E[x]²).</summary>
        private (decimal vwap, decimal sd) VwapJetzt()
        {
            // Worked case: sums of 404, 40808 and 4 give a mean of 101, E[x²] = 10202, variance 1
            // and sd 1. No bars or zero volume returns (0, 0), which callers treat as no VWAP, and
            // a variance of zero or below from rounding gives sd 0.
            var i = _sv.Count - 1;
            if (i < 0 || _sv[i] <= 0) return (0, 0);
            var meanX = _spv[i] / _sv[i];
            var varPrice = _sp2v[i] / _sv[i] - meanX * meanX;
            return (meanX, varPrice > 0 ? (decimal)Math.Sqrt((double)varPrice) : 0);
        }

        /// <summary>Schreibt neue Gamma-Strikes und bewertet alte aus, aus der letzten
        /// abgeschlossenen Kerze. Für das eigene Tagebuch und die Trefferquote.</summary>
        private void Tagebuch(int b)
        {
            // Snapshot under the lock, because the timer may replace _erg while this method runs.
            Ergebnis e;
            lock (_lock) e = _erg;

            // akt is the closed candle and vor the one before it. Entry ages are measured against
            // akt's time, so scoring follows chart time, not the wall clock.
            var akt = GetCandle(b);
            var vor = GetCandle(b - 1);
            var jetzt = akt.LastTime; // UTC

            // 1. Offene Einträge auswerten
            foreach (var f in _offen.ToList())
            {
                // Entries younger than Auswertung minutes wait for a later candle. The loop runs
                // over a copy because scored entries are removed.
                if ((jetzt - f.ZeitUtc).TotalMinutes < Auswertung) continue;
                // Percent distance of the close beyond the strike in the crossing direction, with
                // the sign flipped for downward entries. Strike 60000 upward: close 60150 gives
                // +0.25, which is "durchgelaufen"; close 60060 gives +0.1, which is "unklar";
                // close 59990 is negative, which is "gedreht".
                var weg = (akt.Close - f.Strike) / f.Strike * 100m * (f.Hoch ? 1 : -1);
                if (weg >= 0.2m) f.Ergebnis = f.NurBeruehrt ? "doch durchgelaufen" : "durchgelaufen";
                else if (weg < 0) f.Ergebnis = f.NurBeruehrt ? "abgeprallt" : "gedreht";
                else f.Ergebnis = "unklar";
                // A scored entry leaves the open list, becomes _letzter for the box, and is
                // written to the CSV together with the close used for scoring.
                _offen.Remove(f);
                _letzter = f;
                Schreiben(f, akt.Close);
            }

            // 2. Neue Strikes in der abgeschlossenen Kerze
            if (e == null || e.JeStrike.Count == 0) return;
            // The logging threshold is TagebuchMin percent of the largest absolute value; at 25 %
            // and a largest value of 8 Mio, strikes from 2 Mio qualify.
            var max = e.JeStrike.Values.Max(x => Math.Abs(x));
            // Schnitt der letzten 20 Kerzen
            int n = 0; decimal sumV = 0;
            // Average volume of up to 20 candles before b; fewer candles near the start, and 0
            // when none exist.
            for (int i = Math.Max(0, b - 20); i < b; i++) { sumV += GetCandle(i).Volume; n++; }
            var schnitt = n > 0 ? sumV / n : 0m;
            foreach (var kv in e.JeStrike)
            {
                if (Math.Abs(kv.Value) < max * TagebuchMin / 100.0) continue;
                var k = kv.Key;
                bool? hoch = null; bool beruehrt = false;
                // Close crossings are checked before wick touches, so a candle that closes through
                // k is never logged as a touch. Example of a touch: the previous close is below k,
                // the high reaches k, and the close stays below, which gives Hoch true with
                // NurBeruehrt. A previous close exactly at k matches no branch and is skipped.
                if (vor.Close < k && akt.Close >= k) hoch = true;
                else if (vor.Close > k && akt.Close <= k) hoch = false;
                else if (vor.Close < k && akt.High >= k && akt.Close < k) { hoch = true; beruehrt = true; }
                else if (vor.Close > k && akt.Low <= k && akt.Close > k) { hoch = false; beruehrt = true; }
                if (hoch == null) continue;
                // nicht doppelt: gleicher Strike, noch offen
                if (_offen.Any(o => o.Strike == k)) continue;
                // Gamma is stored in millions, and the candle volume is kept so that
                // TrefferquoteZeilen can later decide the volume class.
                _offen.Add(new Eintrag
                {
                    ZeitUtc = jetzt,
                    Strike = k,
                    GammaMio = kv.Value / 1e6,
                    Hoch = hoch.Value,
                    NurBeruehrt = beruehrt,
                    Volumen = akt.Volume,
                    Schnitt = schnitt,
                });
            }
        }

        /// <summary>
        /// Appends one line per scored entry to gamma_tagebuch.csv under Documents\EvdeTix
        /// Indikatoren. Invariant culture gives dot decimals, so numbers never clash with the
        /// semicolon separator. The entry time is converted to local time for the file, and all
        /// errors are swallowed so rendering and calculation go on.
        /// </summary>
        private void Schreiben(Eintrag f, decimal schluss)
        {
            try
            {
                var ordner = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "EvdeTix Indikatoren");
                Directory.CreateDirectory(ordner);
                var datei = Path.Combine(ordner, "gamma_tagebuch.csv");
                var ci = CultureInfo.InvariantCulture;
                const string z = ";";
                var zeile = string.Join(z, new[]
                {
                    f.ZeitUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", ci),
                    InstrumentInfo?.Instrument ?? "",
                    f.Strike.ToString("0", ci),
                    f.GammaMio >= 0 ? "gruen" : "rot",
                    f.GammaMio.ToString("0.0", ci),
                    f.Hoch ? "nach oben" : "nach unten",
                    f.NurBeruehrt ? "nur beruehrt" : "Schluss drueber",
                    f.Volumen.ToString("0", ci),
                    f.Schnitt.ToString("0", ci),
                    Auswertung.ToString(ci),
                    schluss.ToString("0.0", ci),
                    f.Ergebnis,
                    ChartInfo?.TimeFrame ?? "",
                });
                // The existence check and the write share DateiLock, so two instances cannot both
                // add the header. UTF8Encoding(neu) emits a byte order mark only for a new file,
                // so appends never put one mid-file. FileShare.ReadWrite lets other handles keep
                // the file open at the same time.
                lock (DateiLock)
                {
                    var neu = !File.Exists(datei);
                    using var w = new StreamWriter(
                        new FileStream(datei, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                        new System.Text.UTF8Encoding(neu));
                    if (neu)
                        w.WriteLine("Zeit;Instrument;Strike;Farbe;Gamma Mio $;Richtung;Art;" +
                                    "Volumen Kerze;Schnitt 20 Kerzen;Auswertung Min;Kurs danach;Ergebnis;Zeitrahmen");
                    w.WriteLine(zeile);
                }
            }
            catch (Exception) { /* nie stören */ }
        }

        /// <summary>
        /// On success the new result replaces the old one, and the summary file is written only
        /// when at least one strike exists. On failure the previous result is kept with an error
        /// text, so its bars stay visible. With no earlier result, an empty one carrying the error
        /// is created, which OnRender shows as text. Hit rates are reread and a redraw is requested
        /// after every attempt.
        /// </summary>
        private async Task Laden()
        {
            if (Interlocked.Exchange(ref _laeuft, 1) == 1) return;
            try
            {
                var json = await Web.GetStringAsync(
                    AdresseDeribit + "/api/v2/public/get_book_summary_by_currency?currency=BTC&kind=option");
                var erg = Rechnen(json);
                lock (_lock) _erg = erg;
                if (erg.JeStrike.Count > 0)
                    StandSchreiben("BTC", erg.Gesamt, erg.CallWand, erg.PutWand, erg.Flip);
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    _erg ??= new Ergebnis();
                    _erg.Fehler = "Deribit nicht erreichbar: " + ex.GetType().Name;
                }
            }
            finally
            {
                Interlocked.Exchange(ref _laeuft, 0);
            }
            TrefferquoteLaden();
            Neuzeichnen();
        }

        /// <summary>Liest die Trefferquoten-Tabellen aus, die trefferquote.py schreibt.</summary>
        private void TrefferquoteLaden()
        {
            // Rows "STAND;text" set the timestamp. Rows with at least six fields whose fields four
            // to six parse as integers become table entries, and a later duplicate key overwrites
            // an earlier one. Other rows are ignored, and a missing file leaves the current table.
            // The new dictionary is built outside the lock and swapped in one step.
            try
            {
                var datei = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "EvdeTix Indikatoren", "trefferquote_BTC.txt");
                if (!File.Exists(datei)) return;
                var neu = new Dictionary<string, (int, int, int)>();
                string stand = "";
                foreach (var zeile in File.ReadAllLines(datei))
                {
                    var f = zeile.Trim().Split(';');
                    if (f.Length >= 2 && f[0] == "STAND") { stand = f[1]; continue; }
                    if (f.Length >= 6 && int.TryParse(f[3], out var n)
                        && int.TryParse(f[4], out var d) && int.TryParse(f[5], out var g))
                        neu[f[0] + "|" + f[1] + "|" + f[2]] = (n, d, g);
                }
                lock (_lock) { _tq = neu; _tqStand = stand; }
            }
            catch (Exception) { }
        }

        /// <summary>Der Zeitrahmen des Charts, in Minuten. Bei 30 Minuten heißt das M30.</summary>
        private string Rahmen()
        {
            // Uses the smaller of the last two candle spacings, so one gap such as a weekend does
            // not inflate the result. A 15-minute spacing gives "M15", and 60 gives the M30 label
            // with its suffix. Fewer than three candles, or an exception, give "M30".
            try
            {
                var i = CurrentBar - 1;
                if (i < 3) return "M30";
                var min = Math.Min(
                    (GetCandle(i).Time - GetCandle(i - 1).Time).TotalMinutes,
                    (GetCandle(i - 1).Time - GetCandle(i - 2).Time).TotalMinutes);
                return min <= 7 ? "M5" : min <= 20 ? "M15" : min <= 45 ? "M30"
                    : "M30, hier nur Richtwert"; // ab H1 stehen die Zahlen für 30 Minuten
            }
            catch (Exception) { return "M30"; }
        }

        /// <summary>
        /// Whole-number percent: 7 of 20 gives "35 %". Zero cases give a dash instead of dividing
        /// by zero.
        /// </summary>
        private static string Quote(int teil, int n) =>
            n <= 0 ? "–" : (teil * 100.0 / n).ToString("0", CultureInfo.InvariantCulture) + " %";

        /// <summary>
        /// Appends the hit-rate lines to the box, or a single hint line when no table is loaded.
        /// The lookup uses only the timeframe label before the comma, so charts of an hour or more
        /// read the M30 rows. Missing keys count as zero cases and show as dashes.
        /// </summary>
        private void TrefferquoteZeilen(List<(string t, RenderFont f, Color c)> zeilen, Ergebnis e)
        {
            Dictionary<string, (int n, int durch, int gedreht)> t;
            lock (_lock) { t = _tq; }
            var gold = Color.FromArgb(255, 210, 0);
            var weiss = Color.FromArgb(225, 225, 225);
            if (t == null || t.Count == 0)
            {
                zeilen.Add(("Trefferquote: Datei fehlt (trefferquote.py laufen lassen)", _kleinK, Color.Gray));
                return;
            }
            var rahmen = Rahmen();
            string rk = rahmen.Split(',')[0];
            (int n, int durch, int gedreht) hole(string art, string vol)
                => t.TryGetValue(rk + "|" + art + "|" + vol, out var x) ? x : (0, 0, 0);

            zeilen.Add(("Trefferquote · runde Marken, 1 Jahr, " + rahmen, _fettK, gold));

            // Die zwei wichtigsten offenen Wände
            var offen = _offen.ToList();
            // Shows the first two open entries in insertion order. The volume class is "viel" when
            // the candle volume is at least twice the 20-candle average; 500 against an average of
            // 240 is "viel", and 400 is "wenig".
            foreach (var w in offen.Take(2))
            {
                bool viel = w.Schnitt > 0 && w.Volumen >= 2 * w.Schnitt;
                var (n, d, g) = hole(w.NurBeruehrt ? "beruehrt" : "schluss", viel ? "viel" : "wenig");
                zeilen.Add(($"Offen {ChartInfo.GetPriceString(w.Strike)} {(w.Hoch ? "↑" : "↓")} " +
                            $"{(w.NurBeruehrt ? "nur berührt" : "Schluss drüber")}, " +
                            $"{(viel ? "viel" : "wenig")} Vol.: {Quote(d, n)} durch · {Quote(g, n)} gedreht ({n} Fälle)", _kleinK, weiss));
            }

            // Solange keine Wand offen ist: die nächste Marke und der Rückstand zum Schluss
            if (offen.Count == 0 && e != null && e.JeStrike.Count > 0 && CurrentBar > 1)
            {
                // With no open entries, the qualifying strike nearest the last close is shown. The
                // touch rate combines both volume classes, and the close line gives the low-volume
                // rate first, then the high-volume one.
                var kurs = GetCandle(CurrentBar - 1).Close;
                var max = e.JeStrike.Values.Max(x => Math.Abs(x));
                var kand = e.JeStrike.Where(kv => Math.Abs(kv.Value) >= max * TagebuchMin / 100.0)
                    .Select(kv => kv.Key).ToList();
                if (kand.Count > 0)
                {
                    var nah = kand.OrderBy(x => Math.Abs(x - kurs)).First();
                    var (nB, dB, gB) = hole("beruehrt", "viel");
                    var (nb, db, gb) = hole("beruehrt", "wenig");
                    var (nS, dS, _) = hole("schluss", "viel");
                    var (ns, ds, _) = hole("schluss", "wenig");
                    zeilen.Add(($"Nächste Marke {ChartInfo.GetPriceString(nah)}: nur berührt → " +
                                $"{Quote(gB + gb, nB + nb)} drehen", _kleinK, weiss));
                    zeilen.Add(("Schluss drüber → " + Quote(ds, ns) + " laufen durch, mit viel Volumen " + Quote(dS, nS), _kleinK, weiss));
                }
            }

            // Das eigene Tagebuch zählt mit, sobald es ausgewertet ist
            int eigenN = 0, eigenD = 0, eigenG = 0;
            // Sums every table row whose key starts with "TB|rot|", over whatever the third key
            // part is. A total under 30 cases is flagged as too few.
            foreach (var kv in t.Where(x => x.Key.StartsWith("TB|rot|")))
            {
                eigenN += kv.Value.n; eigenD += kv.Value.durch; eigenG += kv.Value.gedreht;
            }
            if (eigenN > 0)
                zeilen.Add(($"Eigenes Tagebuch, rotes Gamma: {eigenD} von {eigenN} durchgelaufen · {eigenG} gedreht" +
                            (eigenN < 30 ? " · zu wenig Fälle" : ""), _kleinK, Color.LightGray));
        }

        private async Task LadenMarkt()
        {
            // When OiZeigen is off, the method returns before the guard and nothing is stored.
            // Otherwise the three requests run in order, and the first failure skips the rest. The
            // snapshot is stored either way, so an error replaces earlier good numbers with an
            // error line.
            if (!OiZeigen || Interlocked.Exchange(ref _laeuftMarkt, 1) == 1) return;
            var m = new Markt { Stand = DateTime.Now };
            var inv = CultureInfo.InvariantCulture;
            try
            {
                using (var d = JsonDocument.Parse(await Web.GetStringAsync(
                    AdresseBinance + "/futures/data/openInterestHist?symbol=BTCUSDT&period=5m&limit=49")))
                {
                    var werte = d.RootElement.EnumerateArray()
                        .Select(x => double.Parse(x.GetProperty("sumOpenInterest").GetString(), inv)).ToList();
                    // 49 five-minute points span four hours, and [^13] lies twelve steps, one
                    // hour, before the last. Values of 100 and then 101 give +1.0 %. Oi4h compares
                    // the last point with the first.
                    if (werte.Count >= 13) m.Oi1h = (werte[^1] / werte[^13] - 1) * 100;
                    if (werte.Count >= 2)  m.Oi4h = (werte[^1] / werte[0] - 1) * 100;
                }
                using (var d = JsonDocument.Parse(await Web.GetStringAsync(
                    AdresseBinance + "/fapi/v1/premiumIndex?symbol=BTCUSDT")))
                    m.Funding = double.Parse(d.RootElement.GetProperty("lastFundingRate").GetString(), inv) * 100;
                using (var d = JsonDocument.Parse(await Web.GetStringAsync(
                    AdresseBinance + "/fapi/v1/klines?symbol=BTCUSDT&interval=5m&limit=13")))
                {
                    // 13 five-minute klines: element 1 of the first is its open, and element 4 of
                    // the last is its close, so Kurs1h is the change over roughly one hour.
                    var kerzen = d.RootElement.EnumerateArray().ToList();
                    double alt = double.Parse(kerzen[0][1].GetString(), inv);
                    double neu = double.Parse(kerzen[^1][4].GetString(), inv);
                    m.Kurs1h = (neu / alt - 1) * 100;
                }
            }
            catch (Exception ex) { m.Fehler = "Binance nicht erreichbar: " + ex.GetType().Name; }
            finally { Interlocked.Exchange(ref _laeuftMarkt, 0); }
            lock (_lock) _markt = m;
            Neuzeichnen();
        }

        /// <summary>
        /// Overwrites gamma_stand_BTC.txt with one semicolon line: UTC time in round-trip format,
        /// the rounded total, both walls, and the flip with one decimal (empty when there is none).
        /// All errors are swallowed.
        /// </summary>
        private static void StandSchreiben(string markt, double gesamt, decimal callWand, decimal putWand, double? flip)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var ordner = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "EvdeTix Indikatoren");
                Directory.CreateDirectory(ordner);
                var datei = Path.Combine(ordner, "gamma_stand_" + markt + ".txt");
                const string z = ";";
                var inhalt = string.Join(z, new[]
                {
                    DateTime.UtcNow.ToString("o", inv),
                    gesamt.ToString("0", inv),
                    callWand.ToString(inv),
                    putWand.ToString(inv),
                    flip.HasValue ? flip.Value.ToString("0.0", inv) : "",
                });
                File.WriteAllText(datei, inhalt);
            }
            catch (Exception) { /* nie stören */ }
        }

        private void Neuzeichnen()
        {
            // Called from timer threads. It does nothing until the chart container exists, and it
            // swallows redraw errors.
            try { if (ChartInfo?.PriceChartContainer != null) RedrawChart(new RedrawArg(ChartInfo.PriceChartContainer.Region)); }
            catch (Exception) { }
        }

        private Ergebnis Rechnen(string json)
        {
            var jetzt = DateTime.UtcNow;
            var optionen = new List<Option>();
            double spotsum = 0;
            using (var doc = JsonDocument.Parse(json))
            {
                foreach (var e in doc.RootElement.GetProperty("result").EnumerateArray())
                {
                    // Only names that split on '-' into four parts are used: the second part is
                    // the expiry date, the third the strike, and the fourth "C" for a call
                    // (anything else counts as a put).
                    var name = e.GetProperty("instrument_name").GetString();
                    var f = name?.Split('-');
                    if (f == null || f.Length != 4) continue;

                    var datum = f[1];
                    // Date layout: the last two characters are the year, the three before them the
                    // month abbreviation, and the rest the day, so seven characters give a
                    // two-digit day and six a one-digit day. An unknown abbreviation is skipped,
                    // and expiry is set to 08:00 UTC.
                    int monat = Array.IndexOf(Monate, datum.Substring(datum.Length - 5, 3)) + 1;
                    if (monat == 0) continue;
                    var verfall = new DateTime(2000 + int.Parse(datum.Substring(datum.Length - 2)),
                        monat, int.Parse(datum.Substring(0, datum.Length - 5)), 8, 0, 0, DateTimeKind.Utc);
                    // Expired options and those beyond Tage days are dropped.
                    if (verfall <= jetzt || (verfall - jetzt).TotalDays > Tage) continue;

                    // mark_iv is divided by 100 to become a fraction. A missing or non-numeric
                    // value becomes 0, and the option is then dropped, as is one with zero open
                    // interest.
                    double iv = e.TryGetProperty("mark_iv", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() / 100 : 0;
                    double oi = e.TryGetProperty("open_interest", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetDouble() : 0;
                    if (iv <= 0 || oi <= 0) continue;
                    if (e.TryGetProperty("underlying_price", out var u) && u.ValueKind == JsonValueKind.Number) spotsum += u.GetDouble();

                    optionen.Add(new Option
                    {
                        Strike = decimal.Parse(f[2], CultureInfo.InvariantCulture),
                        Call = f[3] == "C",
                        Oi = oi,
                        Iv = iv,
                        T = Math.Max((verfall - jetzt).TotalDays / 365.0, 1.0 / 24 / 365),
                        Verfall = verfall,
                    });
                }
            }

            var erg = new Ergebnis { Stand = DateTime.Now, Anzahl = optionen.Count };
            if (optionen.Count == 0)
            {
                erg.Fehler = "Keine Optionen im Zeitraum";
                return erg;
            }
            // Spot is the mean of the underlying prices that were added to spotsum.
            double spot = spotsum / optionen.Count;
            erg.Spot = spot;

            var call = new Dictionary<decimal, double>();
            var put = new Dictionary<decimal, double>();
            foreach (var o in optionen)
            {
                // Dollar gamma for a 1 % move is gamma · OI · S² · 0.01. Calls and puts are summed
                // separately per strike, and the net at each strike is call minus put, so
                // put-heavy strikes turn negative and are drawn red.
                double g = Gamma(spot, (double)o.Strike, o.Iv, o.T) * o.Oi * spot * spot * 0.01;
                var ziel = o.Call ? call : put;
                ziel[o.Strike] = (ziel.TryGetValue(o.Strike, out var a) ? a : 0) + g;
            }
            foreach (var s in call.Keys.Union(put.Keys))
                erg.JeStrike[s] = (call.TryGetValue(s, out var c) ? c : 0) - (put.TryGetValue(s, out var p) ? p : 0);

            erg.Gesamt = erg.JeStrike.Values.Sum();
            erg.CallWand = call.OrderByDescending(x => x.Value).First().Key;
            // PutWand is 0 when there are no puts, which OnRender uses to skip the put line.
            erg.PutWand = put.Count > 0 ? put.OrderByDescending(x => x.Value).First().Key : 0;
            erg.NaechsterVerfall = optionen.Min(o => o.Verfall);

            // Gamma-Flip: wo das Gesamt-Gamma durch Null geht, nahe am Spot.
            double? flip = null;
            double? vor = null, gVor = null;
            // Tests 201 prices from −25 % to +25 % of spot in 0.25 % steps and recomputes the
            // total at each. At a sign change the zero is interpolated linearly: −2 at 100 and +6
            // at 101 give 100 + 1·2/8 = 100.25. An exact zero counts as non-negative, and of
            // several crossings the one closest to spot is kept.
            for (int i = -100; i <= 100; i++)
            {
                double s = spot * (1 + i * 0.0025);
                double g = optionen.Sum(o => (o.Call ? 1 : -1) * Gamma(s, (double)o.Strike, o.Iv, o.T) * o.Oi * s * s * 0.01);
                if (gVor != null && gVor < 0 != g < 0)
                {
                    double genau = vor.Value + (s - vor.Value) * Math.Abs(gVor.Value) / (Math.Abs(gVor.Value) + Math.Abs(g));
                    if (flip == null || Math.Abs(genau - spot) < Math.Abs(flip.Value - spot)) flip = genau;
                }
                vor = s; gVor = g;
            }
            erg.Flip = flip;
            return erg;
        }

        private static readonly string[] Monate =
            { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        private static double Gamma(double s, double k, double iv, double t)
        {
            // Black-Scholes gamma with zero rate and no dividend: φ(d1) / (S · σ · √T), where d1 =
            // (ln(S/K) + σ²T/2) / (σ√T).
            double soT = iv * Math.Sqrt(t);
            double d1 = (Math.Log(s / k) + 0.5 * iv * iv * t) / soT;
            return Math.Exp(-d1 * d1 / 2) / Math.Sqrt(2 * Math.PI) / (s * soT);
        }

        /// <summary>
        /// Millions in Austrian German format with a typographic minus: 2500000 gives "+2,5 Mio $".
        /// </summary>
        private static string Mio(double v) =>
            (v / 1e6).ToString("+0.0;−0.0", CultureInfo.GetCultureInfo("de-AT")) + " Mio $";

        /// <summary>
        /// Percent in the same culture; the format string sets the decimals, for example three for
        /// funding.
        /// </summary>
        private static string Pz(double v, string f = "+0.0;−0.0") =>
            v.ToString(f, CultureInfo.GetCultureInfo("de-AT")) + " %";

        private static string Deutung(Markt m)
        {
            // Either change below 0.1 % in absolute terms gives the low-movement text; otherwise
            // the signs of the one-hour price and OI changes pick one of four readings.
            if (Math.Abs(m.Kurs1h) < 0.1 || Math.Abs(m.Oi1h) < 0.1) return "wenig Bewegung bei Kurs oder OI";
            if (m.Kurs1h > 0 && m.Oi1h > 0) return "Kurs ↑ und OI ↑: neue Käufer kommen dazu";
            if (m.Kurs1h > 0) return "Kurs ↑ und OI ↓: eher schließen Shorts";
            if (m.Oi1h > 0) return "Kurs ↓ und OI ↑: neue Verkäufer kommen dazu";
            return "Kurs ↓ und OI ↓: eher schließen Longs";
        }

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            var ch = ChartInfo?.PriceChartContainer;
            if (ch == null) return;
            var r = ch.Region;

            Ergebnis e;
            lock (_lock) e = _erg;
            var name = (InstrumentInfo?.Instrument ?? "").ToUpperInvariant();
            // The instrument name must contain BTC or XBT; other charts get only a grey note.
            if (!name.Contains("BTC") && !name.Contains("XBT"))
            {
                ctx.DrawString("Gamma: nur für Bitcoin", _schrift, Color.Gray, r.Left + 8, r.Bottom - 20);
                return;
            }
            if (e == null || e.JeStrike.Count == 0)
            {
                ctx.DrawString(e?.Fehler ?? "Gamma: lade Deribit …", _schrift, Color.Gray, r.Right - Abstand - Breite, r.Top + 120);
                return;
            }

            double max = e.JeStrike.Values.Max(v => Math.Abs(v));
            int rechts = r.Right - Abstand;

            // Balken je Strike
            decimal raster = e.JeStrike.Keys.OrderBy(k => k).Zip(e.JeStrike.Keys.OrderBy(k => k).Skip(1), (a, b) => b - a).DefaultIfEmpty(1000).Min();
            foreach (var kv in e.JeStrike)
            {
                // Strikes outside the visible price range are skipped.
                if (kv.Key < ch.Low || kv.Key > ch.High || max <= 0) continue;
                int y = ch.GetYByPrice(kv.Key, false);
                // Bar height is the pixel distance of half a grid step, clamped to 3 to 14 px.
                // Width is |value| / max of Breite, at least 2 px; half of max at Breite 140 gives
                // 70 px. Bars grow left from rechts.
                int h = Math.Max(3, Math.Min(14, Math.Abs(ch.GetYByPrice(kv.Key + raster / 2, false) - y)));
                int breite = Math.Max(2, (int)(Breite * Math.Abs(kv.Value) / max));
                // grün: der Markt bremst den Kurs
                // rot:  der Markt jagt den Kurs
                var farbe = kv.Value >= 0 ? Color.FromArgb(150, 0, 200, 120) : Color.FromArgb(150, 230, 60, 60);
                ctx.FillRectangle(farbe, new Rectangle(rechts - breite, y - h / 2, breite, h));
                // Only bars of at least 35 % of max get a price label.
                if (Math.Abs(kv.Value) >= max * 0.35)
                    ctx.DrawString(ChartInfo.GetPriceString(kv.Key), _schrift, Color.FromArgb(220, 220, 220),
                        rechts - breite - 46, y - 7);
            }

            // Zusammenspiel: die eine Stelle im Chart, die mehrere Gründe hat, an
            // derselben Stelle zu halten. Jeder wirkt für sich ein wenig, alle
            // zusammen können sie etwas ausmachen. Es ist eine Erhöhung der
            // Wahrscheinlichkeit, keine Gewissheit.
            var gruende = new List<(decimal Strike, int Zahl, double Gamma, string Text)>();
            if (ZusammenspielZeigen && max > 0)
            {
                var (vwap, sd) = VwapJetzt();
                List<MarketDataArg> heatmap;
                try
                {
                    // If the order-book snapshot fails, an empty list is used, so no order reasons
                    // are counted.
                    heatmap = MarketDepthInfo?.GetMarketDepthSnapshot()?.ToList() ?? new();
                }
                catch (Exception) { heatmap = new(); }
                foreach (var kv in e.JeStrike)
                {
                    var k = kv.Key;
                    // Walls are always checked; other strikes need at least 25 % of max.
                    bool wand = k == e.CallWand || k == e.PutWand;
                    if (!wand && Math.Abs(kv.Value) < max * 0.25) continue;
                    decimal tol = k * Toleranz / 100m;
                    var nennung = new List<string>();
                    int zahl = 0;
                    // Checks the VWAP and bands from −3 to +3 standard deviations. The first one
                    // within tolerance counts once, then the loop stops, and with sd 0 only the
                    // VWAP itself is tested.
                    if (vwap > 0)
                        for (int n = -3; n <= 3; n++)
                        {
                            if (n != 0 && sd <= 0) continue;
                            if (Math.Abs(vwap + n * sd - k) <= tol)
                            { nennung.Add(n == 0 ? "VWAP" : $"VWAP {(n > 0 ? "+" : "−")}{Math.Abs(n)}"); zahl++; break; }
                        }
                    // Order volume is summed over every book level within tolerance. Each side
                    // reaching GrosseOrder counts as one reason.
                    decimal bid = heatmap.Where(x => x.DataType == MarketDataType.Bid && Math.Abs(x.Price - k) <= tol).Sum(x => x.Volume);
                    decimal ask = heatmap.Where(x => x.DataType == MarketDataType.Ask && Math.Abs(x.Price - k) <= tol).Sum(x => x.Volume);
                    if (bid >= GrosseOrder) { nennung.Add($"{bid:0} BTC Kauf"); zahl++; }
                    if (ask >= GrosseOrder) { nennung.Add($"{ask:0} BTC Verkauf"); zahl++; }
                    // A strike with no outside reason is dropped, even a wall. A wall adds its
                    // extra point only after that check.
                    if (zahl == 0) continue;
                    string was = k == e.PutWand ? "Put-Wand"
                               : k == e.CallWand ? "Call-Wand"
                               : kv.Value >= 0 ? "Gamma grün" : "Gamma rot";
                    gruende.Add((k, zahl + (wand ? 1 : 0), kv.Value, ChartInfo.GetPriceString(k) + " " + was + " · " + string.Join(" · ", nennung)));
                }
                // Keeps the three strikes with the most reasons, with ties broken by |gamma|.
                gruende = gruende.OrderByDescending(t => t.Zahl).ThenByDescending(t => Math.Abs(t.Gamma)).Take(3).ToList();
                // Im Chart: ein gelber Rahmen um die stärksten Gründe
                foreach (var (k, zahl, gamma, _) in gruende)
                {
                    if (k < ch.Low || k > ch.High) continue;
                    int y = ch.GetYByPrice(k, false);
                    // The yellow frame uses the same width rule as the bar, padded 3 px on each
                    // side.
                    int breite = Math.Max(2, (int)(Breite * Math.Abs(gamma) / max));
                    ctx.DrawRectangle(new RenderPen(Color.FromArgb(255, 210, 0), 2),
                        new Rectangle(rechts - breite - 3, y - 9, breite + 6, 18));
                }
            }

            // The wall and flip lines are drawn over the bars. The put line needs a nonzero
            // PutWand, and the flip label is rounded to whole dollars.
            Linie(ctx, ch, e.CallWand, Color.FromArgb(0, 220, 120), 2, DashStyle.Solid,
                  "Call-Wand " + ChartInfo.GetPriceString(e.CallWand));
            if (e.PutWand > 0)
                Linie(ctx, ch, e.PutWand, Color.FromArgb(255, 80, 80), 2, DashStyle.Solid,
                      "Put-Wand " + ChartInfo.GetPriceString(e.PutWand));
            if (e.Flip.HasValue)
                Linie(ctx, ch, (decimal)e.Flip.Value, Color.FromArgb(255, 210, 0), 1, DashStyle.Dash,
                      "Gamma-Flip " + ChartInfo.GetPriceString(Math.Round((decimal)e.Flip.Value)));

            // With the box switched off, only the bars and lines are drawn.
            if (!KastenZeigen) return;

            var zeilen = new List<(string t, RenderFont f, Color c)>();
            zeilen.Add(("Gamma Deribit · Stand " + e.Stand.ToString("HH:mm"), _fettK, Color.White));
            zeilen.Add((e.Gesamt >= 0 ? "Positiv " + Mio(e.Gesamt) + " je 1 %: bremst" : "Negativ " + Mio(e.Gesamt) + " je 1 %: beschleunigt", _kleinK,
                        e.Gesamt >= 0 ? Color.FromArgb(0, 220, 120) : Color.FromArgb(255, 90, 90)));
            // When Flip is null, the text says there is no flip within ±25 %, matching the scan
            // range in Rechnen.
            zeilen.Add(("Call-Wand " + ChartInfo.GetPriceString(e.CallWand) + " · Put-Wand " + ChartInfo.GetPriceString(e.PutWand)
                        + (e.Flip != null ? " · Flip " + ChartInfo.GetPriceString(Math.Round((decimal)e.Flip.Value)) : " · kein Flip in ±25 %"), _kleinK, Color.FromArgb(255, 210, 0)));
            zeilen.Add(($"Nächster Verfall {e.NaechsterVerfall.ToLocalTime():dd.MM. HH:mm} · {e.Anzahl} Optionen bis {Tage} Tage", _kleinK, Color.LightGray));
            if (!string.IsNullOrEmpty(e.Fehler)) zeilen.Add((e.Fehler, _kleinK, Color.Orange));

            Markt m;
            lock (_lock) m = _markt;
            // When Fehler is set, only the error line is shown, because the numbers may be partly
            // zero.
            if (OiZeigen && m != null)
            {
                var blau = Color.FromArgb(120, 180, 255);
                if (m.Fehler != null)
                    zeilen.Add((m.Fehler, _kleinK, Color.Orange));
                else
                {
                    zeilen.Add(($"Binance · OI 1 h {Pz(m.Oi1h, "+0.0;−0.0")} · 4 h {Pz(m.Oi4h, "+0.0;−0.0")} · Funding {Pz(m.Funding, "+0.000;−0.000")}", _kleinK, blau));
                    zeilen.Add(("Kurs 1 h " + Pz(m.Kurs1h, "+0.0;−0.0") + " · " + Deutung(m), _kleinK, blau));
                }
            }

            // Zusammenspiel: welche mehreren Gründe an derselben Stelle zusammenkommen
            if (ZusammenspielZeigen && gruende.Count > 0)
            {
                zeilen.Add(("Zusammenspiel", _fettK, Color.FromArgb(255, 210, 0)));
                foreach (var (_, _, gamma, text) in gruende)
                    zeilen.Add((text, _kleinK, gamma >= 0 ? Color.FromArgb(0, 220, 120) : Color.FromArgb(255, 120, 120)));
            }

            // Shows the last scored entry and the number still open, or a waiting line before the
            // first score.
            if (TagebuchZeigen)
            {
                var letzter = _letzter;
                int offen = _offen.Count;
                if (letzter != null)
                    zeilen.Add(($"Tagebuch {letzter.ZeitUtc.ToLocalTime():HH:mm}: {ChartInfo.GetPriceString(letzter.Strike)} " +
                                $"{(letzter.GammaMio >= 0 ? "grün" : "rot")} {(letzter.Hoch ? "↑" : "↓")} " +
                                $"{letzter.Ergebnis}" + (offen > 0 ? $" · {offen} offen" : ""), _kleinK, Color.LightGray));
                else
                    zeilen.Add((offen > 0 ? $"Tagebuch: {offen} offen, Auswertung nach {Auswertung} Min"
                                          : "Tagebuch: wartet auf den ersten Strike", _kleinK, Color.Gray));
            }

            // Hit-rate errors are swallowed, so the box is still drawn.
            if (TrefferquoteZeigen)
                try { TrefferquoteZeilen(zeilen, e); } catch (Exception) { }

            // The box is as wide as its widest line plus 10 px and 17 px per line plus 6 high. It
            // sits at the bottom, either from the left edge or just left of rechts, offset by
            // KastenRand.
            int breit = zeilen.Max(z => ctx.MeasureString(z.t, z.f).Width) + 10;
            int hoch = zeilen.Count * 17 + 6;
            var rect = KastenLinks
                ? new Rectangle(r.Left + KastenRand, r.Bottom - hoch - 8, breit, hoch)
                : new Rectangle(rechts - breit - KastenRand + 8, r.Bottom - hoch - 8, breit, hoch);
            ctx.FillRectangle(Color.FromArgb(235, 12, 12, 12), rect);
            ctx.DrawRectangle(new RenderPen(Color.FromArgb(255, 210, 0), 1), rect);
            for (int i = 0; i < zeilen.Count; i++)
                ctx.DrawString(zeilen[i].t, zeilen[i].f, zeilen[i].c, rect.Left + 5, rect.Top + 3 + i * 17);

        }

        /// <summary>
        /// Draws a horizontal line from the left edge up to the gap kept free for the order book,
        /// and skips prices outside the region. The label is placed to the left of the profile bars
        /// so it does not cover them.
        /// </summary>
        private void Linie(RenderContext ctx, IChartContainer ch, decimal preis, Color farbe, int dicke,
                           DashStyle stil, string text)
        {
            int y = ch.GetYByPrice(preis, false);
            if (y < ch.Region.Top || y > ch.Region.Bottom) return;
            ctx.DrawLine(new RenderPen(Color.FromArgb(200, farbe), dicke, stil), ch.Region.Left, y, ch.Region.Right - Abstand, y);
            // Beschriftung links der Linie, damit sie nichts verdeckt
            int b = ctx.MeasureString(text, _fett).Width;
            ctx.DrawString(text, _fett, farbe, ch.Region.Right - Abstand - Breite - b - 10, y - 15);
        }

        /// <summary>
        /// Fonts created once per instance and reused on every render.
        /// </summary>
        private readonly RenderFont _schrift = new("Arial", 9);
        private readonly RenderFont _fett = new("Arial", 10, FontStyle.Bold);
        private readonly RenderFont _kleinK = new("Arial", 9.5f);
        private readonly RenderFont _fettK = new("Arial", 10, FontStyle.Bold);
    }
}
