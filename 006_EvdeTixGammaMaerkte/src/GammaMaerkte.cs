/*
 * Draws an options-gamma overlay for ES, NQ and gold futures on the candle chart. The option
 * chains come from a Nasdaq HTTP API for proxy symbols: SPY for ES, NDX plus QQQ for NQ, and GLD
 * for gold. OnCalculate keeps session VWAP sums and the latest close, and it starts a load when
 * the market changes; a timer repeats the load. Laden fetches each chain, Lesen turns it into
 * implied-vol options, and Rechnen buckets dollar gamma per futures price and finds the walls and
 * the flip. The result is swapped into _erg under _lock, and OnRender only reads that snapshot.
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
using OFT.Rendering.Tools;

namespace EvdeTix.GammaMaerkte
{
    [DisplayName("EvdeTix Gamma (ES, NQ, Gold)")]
    [Category("Order Flow")]
    public class GammaMaerkte : Indicator
    {
        /// <summary>
        /// One client is shared by every instance of the indicator, so all loads reuse the same
        /// connection settings.
        /// </summary>
        private static readonly HttpClient Web = MachWeb();

        private static HttpClient MachWeb()
        {
            // A request slower than 40 seconds throws; Laden catches it and shows the exception
            // type name as the error text.
            var w = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
            w.DefaultRequestHeaders.UserAgent.ParseAdd("EvdeTix-Gamma/1.0");
            w.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return w;
        }

        /// <summary>
        /// Automatisch lets MarktJetzt read the instrument name. Any other choice is used by its
        /// ToString name, and the rest of the code compares that name against "ES", "NQ" and
        /// "Gold".
        /// </summary>
        [DisplayName("1. Markt (Automatisch erkennt ES, MES, NQ, MNQ, GC, MGC, XAU)")] public MarktWahl Markt { get; set; }
        /// <summary>
        /// Expiries are requested from today's UTC date up to this many days ahead.
        /// </summary>
        [DisplayName("2. Verfall bis (Tage)")] public int Tage { get; set; } = 30;
        /// <summary>
        /// This is the timer period. OnInitialize raises it to at least 5, and a changed value only
        /// takes effect when the timer is created again.
        /// </summary>
        [DisplayName("3. Neu laden alle (Minuten)")] public int Minuten { get; set; } = 30;
        /// <summary>
        /// This is the bucket size in chart points that strikes are rounded into. When it is 0,
        /// StufeJetzt uses 50 for NQ and 10 otherwise.
        /// </summary>
        [DisplayName("4. Balken zusammenfassen je (Punkte, 0 = automatisch)")] public decimal Stufe { get; set; }
        [DisplayName("5. Breite Gamma-Profil (Pixel)")] public int Breite { get; set; } = 140;
        [DisplayName("6. Abstand vom rechten Rand (Pixel, Platz fuer das Orderbuch)")] public int Abstand { get; set; } = 175;
        [DisplayName("7. Kasten zeigen")] public bool KastenZeigen { get; set; } = true;
        [DisplayName("8. Kasten links unten (sonst rechts unten)")] public bool KastenLinks { get; set; } = true;
        [DisplayName("9. Kasten: Abstand vom Rand (Pixel)")] public int KastenRand { get; set; } = 8;
        [DisplayName("10. Zusammenspiel zeigen (Gamma, VWAP, Orderbuch)")] public bool ZusammenspielZeigen { get; set; } = true;
        /// <summary>
        /// This is a percent of the strike. With 0.1 at a strike of 5000 the tolerance is 5 points,
        /// but it is never smaller than half a bucket.
        /// </summary>
        [DisplayName("11. Zusammenspiel: Abstand in % vom Preis")] public decimal Toleranz { get; set; } = 0.1m;
        [DisplayName("12. Zusammenspiel: grosse Order ab (Kontrakte, 0 = automatisch)")] public decimal GrosseOrder { get; set; }
        [DisplayName("13. Adresse Nasdaq")] public string AdresseNasdaq { get; set; } = "https://api.nasdaq.com";

        /// <summary>
        /// Guards _erg, which the background load writes and OnRender reads.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Holds the latest complete result. It is replaced as a whole, never filled in piece by
        /// piece, except for the error text.
        /// </summary>
        private Ergebnis _erg;
        private Timer _timer;
        /// <summary>
        /// This is 0 or 1 and is set with Interlocked, so at most one load runs at a time.
        /// </summary>
        private int _laeuft;
        /// <summary>
        /// Holds the close of the most recently calculated bar. Laden treats it as the futures
        /// price that the proxy prices are scaled to.
        /// </summary>
        private decimal _kurs;
        /// <summary>
        /// Holds the market of the last load started from OnCalculate; a change triggers a new
        /// load.
        /// </summary>
        private string _letzterMarkt;
        /// <summary>
        /// This is a continuous annual rate of 4%, used both for discounting in Preis76 and for the
        /// forward in Lesen.
        /// </summary>
        private const double Zins = 0.04;

        // eigene VWAP-Berechnung (Summen je Session), ganz ohne andere Indikatoren
        private readonly List<decimal> _sv = new(), _spv = new(), _sp2v = new();

        /// <summary>
        /// Two fonts serve the labels and wall lines, and two serve the summary box.
        /// </summary>
        private readonly RenderFont _schrift = new("Arial", 9);
        private readonly RenderFont _fett = new("Arial", 10, FontStyle.Bold);
        private readonly RenderFont _kleinK = new("Arial", 9.5f);
        private readonly RenderFont _fettK = new("Arial", 10, FontStyle.Bold);

        /// <summary>
        /// Hides the default value series and draws only through OnRender on the final layout of
        /// the candle panel.
        /// </summary>
        public GammaMaerkte()
            : base(true)
        {
            DenyToChangePanel = true;
            Panel = IndicatorDataProvider.CandlesPanel;
            if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries v)
            {
                v.IsHidden = true;
                v.ShowZeroValue = false;
            }

            EnableCustomDrawing = true;
            DrawAbovePrice = false;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        /// <summary>
        /// Recreates the timer on each initialization, so re-initialization never leaves two timers
        /// running.
        /// </summary>
        protected override void OnInitialize()
        {
            _timer?.Dispose();
            // The first load comes after 3 seconds. The callback runs on a thread-pool thread and
            // does not await the task; Laden catches its own failures.
            _timer = new Timer(_ => { _ = Laden(); }, null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(Math.Max(5, Minuten)));
        }

        protected override void OnDispose()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Returns "NQ", "ES", "Gold" or null. The prefix tests cover full-size and micro
        /// contracts, so "MNQ…" maps to NQ and "MGC…" maps to Gold.
        /// </summary>
        private string MarktJetzt()
        {
            if (Markt != MarktWahl.Automatisch)
                return Markt.ToString();
            var n = (InstrumentInfo?.Instrument ?? "").ToUpperInvariant();
            if (n.StartsWith("NQ") || n.StartsWith("MNQ")) return "NQ";
            if (n.StartsWith("ES") || n.StartsWith("MES")) return "ES";
            if (n.Contains("XAU") || n.StartsWith("GC") || n.StartsWith("MGC") || n.Contains("GOLD")) return "Gold";
            return null;
        }

        private decimal StufeJetzt(string m) => Stufe > 0 ? Stufe : m == "NQ" ? 50m : 10m;

        /// <summary>
        /// Without a setting, the threshold is 60 contracts for NQ and 300 for every other market.
        /// </summary>
        private decimal GrosseOrderJetzt(string m)
            => GrosseOrder > 0 ? GrosseOrder : m == "NQ" ? 60m : m == "ES" ? 300m : 300m;

        /// <summary>
        /// Keeps, per bar, running sums within the session of volume, price×volume and
        /// price²×volume. VwapJetzt derives the mean and the standard deviation from these sums.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            // Bar 0 means a full recalculation, so any sums from an earlier pass are dropped.
            if (bar == 0)
            {
                _sv.Clear(); _spv.Clear(); _sp2v.Clear();
            }

            var c = GetCandle(bar);
            // After history is processed, this holds the close of the last bar, which Laden uses
            // for scaling.
            _kurs = c.Close;

            decimal num = 0, num2 = 0, den = 0;
            var levels = c.GetAllPriceLevels();
            if (levels != null)
            {
                foreach (var l in levels)
                {
                    num += l.Price * l.Volume;
                    num2 += l.Price * l.Price * l.Volume;
                    den += l.Volume;
                }
            }

            // When the candle has no price levels but does have volume, the typical price
            // (H+L+C)/3 carries the whole volume.
            if (den <= 0 && c.Volume > 0)
            {
                var tp = (c.High + c.Low + c.Close) / 3m;
                num = tp * c.Volume;
                num2 = tp * tp * c.Volume;
                den = c.Volume;
            }

            // At a new session the sums restart from this bar alone instead of adding to the
            // previous bar.
            var neu = bar == 0 || IsNewSession(bar);
            // The lists are padded only up to this bar. Recalculating the same bar overwrites its
            // slot, so its volume is never counted twice.
            while (_sv.Count <= bar)
            {
                _sv.Add(0); _spv.Add(0); _sp2v.Add(0);
            }

            _sv[bar] = (neu ? 0 : _sv[bar - 1]) + den;
            _spv[bar] = (neu ? 0 : _spv[bar - 1]) + num;
            _sp2v[bar] = (neu ? 0 : _sp2v[bar - 1]) + num2;

            var m = MarktJetzt();
            // A load is started once per market change, which includes the first bar after start.
            // While another load is running, the change is left for a later call, so it is not
            // marked as handled without a load of its own.
            if (m != null && m != _letzterMarkt && Volatile.Read(ref _laeuft) == 0)
            {
                _letzterMarkt = m;
                _ = Laden();
            }
        }

        /// <summary>
        /// Reads the newest bar's sums. Example: volume 1 at 100 and 1 at 102 gives a mean of 101,
        /// a variance of 10202−10201=1 and a deviation of 1. A variance that is not positive gives
        /// a deviation of 0.
        /// </summary>
        private (decimal vwap, decimal abw) VwapJetzt()
        {
            var i = _sv.Count - 1;
            if (i < 0 || _sv[i] <= 0)
                return (0, 0);
            var m = _spv[i] / _sv[i];
            var v = _sp2v[i] / _sv[i] - m * m;
            return (m, v > 0 ? (decimal)Math.Sqrt((double)v) : 0);
        }

        // ---------- Optionsdaten von Nasdaq holen und rechnen ----------

        private async Task Laden()
        {
            // The load is skipped when no market is known, when no price has been seen yet, or
            // when the flag was already 1, meaning another load owns it.
            var m = MarktJetzt();
            if (m == null || _kurs <= 0 || Interlocked.Exchange(ref _laeuft, 1) == 1)
                return;
            try
            {
                // ES folgt dem SPY-ETF,
                // NQ kombiniert Index und den Nasdaq-100-ETF QQQ
                var teile = m == "ES"
                    ? new[] { ("SPY", "etf") }
                    : m == "NQ"
                        ? new[] { ("NDX", "index"), ("QQQ", "etf") }
                        : new[] { ("GLD", "etf") };
                // Only sources that yield at least one usable option are kept, so the first kept
                // source, which sets the scale in Rechnen, may be QQQ when NDX is empty.
                var quellen = new List<Quelle>();
                foreach (var (symbol, typ) in teile)
                {
                    var heute = DateTime.UtcNow;
                    var von = heute.Date;
                    var bis = von.AddDays(Tage);
                    // The query asks for calls and puts, all moneyness, up to 20000 rows, between
                    // the two dates.
                    var url = $"{AdresseNasdaq}/api/quote/{symbol}/option-chain?assetclass={typ}&limit=20000" +
                              $"&fromdate={von:yyyy-MM-dd}&todate={bis:yyyy-MM-dd}&excode=oprac&callput=callput&money=all&type=all";
                    // A non-success HTTP status or a network failure throws here and ends the
                    // whole load in the catch below.
                    var roh = await Web.GetStringAsync(url);
                    var t = Lesen(symbol, roh);
                    if (t.Opts.Count > 0) quellen.Add(t);
                }

                // The price is read again at this point, so the scaling uses the close current
                // when the data arrives.
                var e = Rechnen(m, quellen, (double)_kurs);
                lock (_lock) _erg = e;
                // The status file is written only for results that have at least one bucket.
                if (e.JeStrike.Count > 0)
                    StandSchreiben(m, e.Gesamt, e.CallWand, e.PutWand, e.Flip);
            }
            catch (Exception ex)
            {
                // If the failed load is for the same market, the previous result stays and only
                // gains the error line. Otherwise the result is replaced by an empty one carrying
                // the message, and OnRender shows that message as text.
                lock (_lock)
                {
                    if (_erg == null || _erg.Markt != m)
                        _erg = new Ergebnis { Markt = m };
                    _erg.Fehler = "Nasdaq nicht erreichbar: " + ex.GetType().Name;
                }
            }
            finally
            {
                // The flag is cleared in finally, so any failure still allows the next load.
                Interlocked.Exchange(ref _laeuft, 0);
            }

            // Redraws after success and after failure alike, so the new text or profile appears.
            Neuzeichnen();
        }

        /// <summary>Schreibt das Ergebnis in eine Datei im Dokumente-Ordner.</summary>
        private static void StandSchreiben(string markt, double gesamt, decimal callWand, decimal putWand, double? flip)
        {
            try
            {
                var c = CultureInfo.InvariantCulture;
                var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EvdeTix Indikatoren");
                Directory.CreateDirectory(ordner);
                var text = string.Join(";",
                    DateTime.UtcNow.ToString("o", c), gesamt.ToString("0", c), callWand.ToString(c),
                    putWand.ToString(c), flip.HasValue ? flip.Value.ToString("0.0", c) : "");
                File.WriteAllText(Path.Combine(ordner, "gamma_stand_" + markt + ".txt"), text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// May run on a thread-pool thread, and any exception from the redraw request is swallowed.
        /// </summary>
        private void Neuzeichnen()
        {
            try
            {
                if (ChartInfo?.PriceChartContainer != null)
                    RedrawChart(new RedrawArg(ChartInfo.PriceChartContainer.Region));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only string-valued fields count; commas and dollar signs are removed before parsing. For
        /// example, "$1,234.5" becomes 1234.5, and a missing field, a non-string field or
        /// unparsable text becomes 0.
        /// </summary>
        private static double Zahl(JsonElement r, string feld)
        {
            if (!r.TryGetProperty(feld, out var e) || e.ValueKind != JsonValueKind.String)
                return 0;
            return double.TryParse(e.GetString().Replace(",", "").Replace("$", ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var x) ? x : 0;
        }

        /// <summary>
        /// Groups rows by expiry, derives a forward price and a time in years per expiry, then
        /// turns each leg with open interest and a usable midpoint into an Option with its implied
        /// volatility.
        /// </summary>
        private static Quelle Lesen(string name, string json)
        {
            var jetzt = DateTime.UtcNow;
            var je = new Dictionary<DateTime, List<(double k, double cb, double coi, double pb, double poi)>>();
            using (var doc = JsonDocument.Parse(json))
            {
                var tabelle = doc.RootElement.GetProperty("data").GetProperty("table");
                var zeilen = tabelle.GetProperty("rows");
                foreach (var r in zeilen.EnumerateArray())
                {
                    // The midpoint counts only when the bid is positive and the ask is not below
                    // it; otherwise it is 0, which later drops that leg.
                    double Mitte(string s)
                    {
                        var bid = Zahl(r, s + "_Bid");
                        var ask = Zahl(r, s + "_Ask");
                        return bid > 0 && ask >= bid ? (ask + bid) / 2 : 0;
                    }

                    var k = Zahl(r, "strike");
                    if (k <= 0 || !r.TryGetProperty("drillDownURL", out var du) || du.ValueKind != JsonValueKind.String)
                        continue;
                    var link = du.GetString();
                    // The expiry comes from the text after the last '-' in the link. Its first six
                    // digits are read as two digits each for the year after 2000, the month and
                    // the day, and the expiry time is set to 21:00 UTC.
                    var kennung = link[(link.LastIndexOf('-') + 1)..];
                    if (kennung.Length < 7 || !int.TryParse(kennung[..6], out _))
                        continue;
                    var verfall = new DateTime(2000 + int.Parse(kennung[..2]), int.Parse(kennung.Substring(2, 2)), int.Parse(kennung.Substring(4, 2)), 21, 0, 0, DateTimeKind.Utc);
                    // Expiries at or before now are dropped.
                    if (verfall <= jetzt)
                        continue;
                    if (!je.TryGetValue(verfall, out var ls))
                        je[verfall] = ls = new List<(double, double, double, double, double)>();
                    ls.Add((k, Mitte("c"), Zahl(r, "c_Openinterest"), Mitte("p"), Zahl(r, "p_Openinterest")));
                }
            }

            // Terminkurs aus der Put-Call-Paritaet je Verfall
            var term = new Dictionary<DateTime, (double f, double t)>();
            foreach (var (verfall, ls) in je)
            {
                // The time in years is floored at one hour, which keeps the square root and the
                // division in the pricing away from zero.
                var t = Math.Max((verfall - jetzt).TotalDays / 365.25, 1.0 / 24 / 365);
                var na = ls.Where(x => x.cb > 0 && x.pb > 0).ToList();
                if (na.Count == 0) continue;
                // Uses the strike where the call and put midpoints are closest, then applies F = K
                // + (C−P)·e^{rT}. Example: K=500, C=6, P=4, T=0.1 gives 500 + 2·1.004 ≈ 502.008.
                var (k, cb, _, pb, _) = na.OrderBy(x => Math.Abs(x.cb - x.pb)).First();
                term[verfall] = (k + (cb - pb) * Math.Exp(Zins * t), t);
            }

            var q = new Quelle { Name = name };
            if (term.Count == 0) return q;
            // The base is the forward of the nearest expiry that has one.
            q.Basis = term[term.Keys.Min()].f;
            foreach (var (verfall, ls) in je)
            {
                // An expiry with no strike where both the call and the put have a price gets no
                // forward, and all its options are skipped.
                if (!term.TryGetValue(verfall, out var ft)) continue;
                foreach (var (k, cb, coi, pb, poi) in ls)
                {
                    foreach (var (call, preis, oi) in new[] { (true, cb, coi), (false, pb, poi) })
                    {
                        if (oi <= 0 || preis <= 0) continue;
                        // Iv returns 0 when the price lies outside the model's volatility range,
                        // and such legs are not kept.
                        var iv = Iv(ft.f, k, ft.t, preis, call);
                        if (iv > 0)
                            q.Opts.Add(new Option { K = k, Call = call, Oi = oi, Iv = iv, T = ft.t, Carry = ft.f / q.Basis, Verfall = verfall });
                    }
                }
            }
            return q;
        }

        /// <summary>
        /// Scales each source to futures points and sums absolute dollar gamma per rounded bucket,
        /// separately for calls and puts. The net per bucket is calls minus puts, and the flip is
        /// searched on that net. Example: a close of 5010 and a SPY base of 501 give faktor 10, so
        /// a strike of 500 lands in bucket 5000.
        /// </summary>
        private Ergebnis Rechnen(string m, List<Quelle> quellen, double kurs)
        {
            var e = new Ergebnis { Stand = DateTime.Now, Markt = m };
            if (quellen.Count == 0) { e.Fehler = "Keine Optionen mit Kurs und OI"; return e; }
            var basis = quellen[0].Basis;
            var faktor = kurs / basis;
            var stufe = (double)StufeJetzt(m);
            e.Basis = basis; e.Faktor = faktor;
            e.Quellen = string.Join(" + ", quellen.Select(q => q.Name));
            e.Anzahl = quellen.Sum(q => q.Opts.Count);

            var jeCall = new Dictionary<decimal, double>();
            var jePut = new Dictionary<decimal, double>();
            foreach (var q in quellen)
            {
                // Converts a second source into the first one's units before scaling. Example: NDX
                // 18000 and QQQ 440 give r ≈ 40.9 for QQQ strikes.
                var r = basis / q.Basis;
                foreach (var o in q.Opts)
                {
                    var preis = (decimal)(Math.Round(o.K * r * faktor / stufe) * stufe);
                    // Gamma is taken at the source's own base and made positive; the call or put
                    // side decides the sign only in the netting below.
                    var g = Math.Abs(DollarGamma(q.Basis, o));
                    var h = o.Call ? jeCall : jePut;
                    h[preis] = (h.TryGetValue(preis, out var a) ? a : 0) + g;
                }
            }

            foreach (var p in jeCall.Keys.Union(jePut.Keys))
                e.JeStrike[p] = (jeCall.TryGetValue(p, out var c) ? c : 0) - (jePut.TryGetValue(p, out var x) ? x : 0);

            e.Gesamt = e.JeStrike.Values.Sum();
            // A wall is the bucket with the largest call or put gamma; without options on that
            // side it is 0.
            e.CallWand = jeCall.Count > 0 ? jeCall.OrderByDescending(x => x.Value).First().Key : 0;
            e.PutWand = jePut.Count > 0 ? jePut.OrderByDescending(x => x.Value).First().Key : 0;
            // Every kept source has at least one option, so this minimum always has values.
            e.NaechsterVerfall = quellen.SelectMany(q => q.Opts).Min(o => o.Verfall);

            double? flip = null;
            double? s0 = null, a0 = null;
            // Scans 121 prices from −15% to +15% of the close in steps of 0.25%, at each one
            // computing net gamma with calls positive and puts negative.
            for (var i = -60; i <= 60; i++)
            {
                var s = kurs * (1 + i * 0.0025);
                var a = SumDollarGamma(s);
                // A zero total counts as non-negative, so a flip is found only where the sign
                // actually changes between neighbours.
                if (s0.HasValue && a0.Value < 0 != a < 0)
                {
                    // Uses linear interpolation to zero. Example: 4987.5 at −30 and 5000 at +10
                    // give 4987.5 + 12.5·30/40 = 4996.875. When there are several crossings, the
                    // one closest to the close is kept.
                    var x = s0.Value + (s - s0.Value) * Math.Abs(a0.Value) / (Math.Abs(a0.Value) + Math.Abs(a));
                    if (flip == null || Math.Abs(x - kurs) < Math.Abs(flip.Value - kurs))
                        flip = x;
                }
                s0 = s; a0 = a;
            }

            e.Flip = flip;
            return e;

            // Maps a hypothetical futures price back to each source's units by undoing faktor and
            // the ratio between sources.
            double SumDollarGamma(double s) => quellen.Sum(q => q.Opts.Sum(o => (o.Call ? 1 : -1) * Math.Abs(DollarGamma(s / faktor * q.Basis / basis, o))));
        }

        /// <summary>
        /// Uses the forward s·Carry in d1. Normal density over s·σ√T, times open interest, times
        /// 100 per contract, times s²·0.01, gives dollars of delta change for a 1% move.
        /// </summary>
        private static double DollarGamma(double s, Option o)
        {
            var w = o.Iv * Math.Sqrt(o.T);
            var d1 = (Math.Log(s * o.Carry / o.K) + 0.5 * o.Iv * o.Iv * o.T) / w;
            return Math.Exp(-d1 * d1 / 2) / Math.Sqrt(2 * Math.PI) / (s * w) * o.Oi * 100 * s * s * 0.01;
        }

        // ---------- Black 76 ----------

        private static double Preis76(double f, double k, double t, double iv, bool call)
        {
            var w = iv * Math.Sqrt(t);
            var d1 = (Math.Log(f / k) + 0.5 * iv * iv * t) / w;
            var d2 = d1 - w;
            var d = Math.Exp(-Zins * t);
            // Gives the Black-76 call or put value on the forward, discounted with the fixed rate.
            return call ? d * (f * N(d1) - k * N(d2)) : d * (k * N(-d2) - f * N(-d1));
        }

        /// <summary>
        /// Bisects volatility between 1% and 300%. A price at or beyond the model values at those
        /// bounds returns 0. After 50 halvings the interval is far below any price precision.
        /// </summary>
        private static double Iv(double f, double k, double t, double preis, bool call)
        {
            double lo = 0.01, hi = 3.0;
            if (preis <= Preis76(f, k, t, lo, call) || preis >= Preis76(f, k, t, hi, call)) return 0;
            for (var i = 0; i < 50; i++)
            {
                var mi = (lo + hi) / 2;
                // The model price rises with volatility, so a model price above the market price
                // moves the upper bound down.
                if (Preis76(f, k, t, mi, call) > preis) hi = mi; else lo = mi;
            }
            return (lo + hi) / 2;
        }

        private static double N(double x) => 0.5 * (1 + Erf(x / Math.Sqrt(2)));

        /// <summary>
        /// Uses a polynomial approximation for |x| with an exponential factor, then restores the
        /// sign, since erf is odd.
        /// </summary>
        private static double Erf(double x)
        {
            const double p = 0.3275911;
            var t = 1 / (1 + p * Math.Abs(x));
            var e = 1 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
            return x >= 0 ? e : -e;
        }

        /// <summary>
        /// Values below one billion in absolute size show as millions with one decimal, and larger
        /// ones as billions with two. The sign is always shown, using the minus sign character, in
        /// Austrian German format, for example "+250,0 Mio $".
        /// </summary>
        private static string Mio(double v)
        {
            var c = CultureInfo.GetCultureInfo("de-AT");
            return Math.Abs(v) < 1e9 ? (v / 1e6).ToString("+0.0;−0.0", c) + " Mio $" : (v / 1e9).ToString("+0.00;−0.00", c) + " Mrd $";
        }

        // ---------- zeichnen ----------

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            // Reads the result once under the lock and draws a text hint, or the profile, the
            // overlap frames, the wall and flip lines and the summary box.
            var ch = ChartInfo?.PriceChartContainer;
            if (ch == null) return;
            var r = ch.Region;
            var m = MarktJetzt();

            if (m == null)
            {
                ctx.DrawString("Gamma: Markt nicht erkannt, in den Einstellungen ES, NQ oder Gold wählen", _schrift, Color.Gray, r.Left + 8, r.Bottom - 20);
                return;
            }

            Ergebnis e;
            lock (_lock) e = _erg;

            // Covers the case of no result yet, a result for another market after a switch, or no
            // buckets. It shows the stored error or a loading message.
            if (e == null || e.Markt != m || e.JeStrike.Count == 0)
            {
                ctx.DrawString(e?.Fehler ?? "Gamma: lade Nasdaq-Optionen …", _schrift, Color.Gray, r.Right - Abstand - Breite, r.Top + 120);
                return;
            }

            // Gamma-Profil am rechten Rand, mit Abstand fuer das Orderbuch
            var maximum = e.JeStrike.Values.Max(v => Math.Abs(v));
            var sichtbar = r.Right - Abstand;
            var stufe = StufeJetzt(m);
            foreach (var kv in e.JeStrike)
            {
                if (kv.Key < ch.Low || kv.Key > ch.High || maximum <= 0) continue;
                var y = ch.GetYByPrice(kv.Key, false);
                // The bar height is the pixel span of half a bucket, clamped between 3 and 14
                // pixels.
                var h = Math.Max(3, Math.Min(14, Math.Abs(ch.GetYByPrice(kv.Key + stufe / 2, false) - y)));
                var w = Math.Max(2, (int)(Breite * Math.Abs(kv.Value) / maximum));
                var farbe = kv.Value >= 0 ? Color.FromArgb(150, 0, 200, 120) : Color.FromArgb(150, 230, 60, 60);
                ctx.FillRectangle(farbe, new Rectangle(sichtbar - w, y - h / 2, w, h));
                // Only buckets with at least 35% of the largest absolute value get a price label.
                if (Math.Abs(kv.Value) >= maximum * 0.35)
                    ctx.DrawString(ChartInfo.GetPriceString(kv.Key), _schrift, Color.FromArgb(220, 220, 220), sichtbar - w - 52, y - 7);
            }

            // ---------- Zusammenspiel: liegt eine Gamma-Wand auch dort, wo VWAP liegt oder
            // eine grosse Order im Orderbuch steht? ----------
            var punkte = new List<(decimal preis, int wichtig, double wert, string text)>();
            if (ZusammenspielZeigen && maximum > 0)
            {
                var (vw, abw) = VwapJetzt();
                var grosse = GrosseOrderJetzt(m);
                List<MarketDataArg> tiefe;
                // A failing depth snapshot counts as an empty book.
                try { tiefe = MarketDepthInfo?.GetMarketDepthSnapshot()?.ToList() ?? new List<MarketDataArg>(); }
                catch (Exception) { tiefe = new List<MarketDataArg>(); }
                foreach (var kv in e.JeStrike)
                {
                    var k = kv.Key;
                    var hauptwand = k == e.CallWand || k == e.PutWand;
                    // Only the two main walls and buckets with at least 25% of the largest
                    // absolute value are checked for overlaps.
                    if (!hauptwand && Math.Abs(kv.Value) < maximum * 0.25) continue;
                    // Example: at 5000 with 0.1% and a bucket of 10 the tolerance is max(5, 5) = 5
                    // points.
                    var tol = Math.Max(k * Toleranz / 100, stufe / 2);
                    var beleg = new List<string>();
                    var anzahl = 0;
                    if (vw > 0)
                        for (var s = -3; s <= 3; s++)
                        {
                            if (s != 0 && abw <= 0) continue;
                            // Checks the VWAP bands from −3 to +3 deviations and stops at the
                            // first one within tolerance, so VWAP adds at most one match. Without
                            // a deviation only the VWAP itself is tested.
                            if (Math.Abs(vw + s * abw - k) <= tol) { beleg.Add(s != 0 ? $"VWAP {(s > 0 ? "+" : "−")}{Math.Abs(s)}" : "VWAP"); anzahl++; break; }
                        }
                    // Sums the resting bid and ask volume at every depth level within tolerance of
                    // the bucket.
                    var kauf = tiefe.Where(x => x.DataType == MarketDataType.Bid && Math.Abs(x.Price - k) <= tol).Sum(x => x.Volume);
                    var verk = tiefe.Where(x => x.DataType == MarketDataType.Ask && Math.Abs(x.Price - k) <= tol).Sum(x => x.Volume);
                    if (kauf >= grosse) { beleg.Add($"{kauf:0} Kauf"); anzahl++; }
                    if (verk >= grosse) { beleg.Add($"{verk:0} Verkauf"); anzahl++; }
                    if (anzahl == 0) continue;
                    var art = k == e.PutWand ? "Put-Wand" : k == e.CallWand ? "Call-Wand" : kv.Value >= 0 ? "Gamma grün" : "Gamma rot";
                    // The score is the number of matches plus one for a main wall.
                    punkte.Add((k, anzahl + (hauptwand ? 1 : 0), kv.Value, ChartInfo.GetPriceString(k) + " " + art + " · " + string.Join(" · ", beleg)));
                }
                // Keeps the three best by score, and on equal score the ones with larger absolute
                // gamma.
                punkte = punkte.OrderByDescending(t => t.wichtig).ThenByDescending(t => Math.Abs(t.wert)).Take(3).ToList();
                foreach (var t in punkte)
                {
                    if (t.preis < ch.Low || t.preis > ch.High) continue;
                    var y = ch.GetYByPrice(t.preis, false);
                    var w = Math.Max(2, (int)(Breite * Math.Abs(t.wert) / maximum));
                    ctx.DrawRectangle(new RenderPen(Color.FromArgb(255, 210, 0), 2), new Rectangle(sichtbar - w - 3, y - 9, w + 6, 18));
                }
            }

            if (e.CallWand > 0) Linie(ctx, ch, e.CallWand, Color.FromArgb(0, 220, 120), 2, DashStyle.Solid, "Call-Wand " + ChartInfo.GetPriceString(e.CallWand));
            if (e.PutWand > 0) Linie(ctx, ch, e.PutWand, Color.FromArgb(255, 80, 80), 2, DashStyle.Solid, "Put-Wand " + ChartInfo.GetPriceString(e.PutWand));
            // The flip line is dashed and its label shows the flip rounded to a whole price.
            if (e.Flip.HasValue) Linie(ctx, ch, (decimal)e.Flip.Value, Color.FromArgb(255, 210, 0), 1, DashStyle.Dash, "Gamma-Flip " + ChartInfo.GetPriceString(Math.Round((decimal)e.Flip.Value)));

            // Kasten links unten (sonst rechts unten): Zusammenfassung in Klartext
            if (!KastenZeigen) return;

            // Austrian German formatting is used only for the conversion factor in the box.
            var de = CultureInfo.GetCultureInfo("de-AT");
            var zeilen = new List<(string t, RenderFont f, Color c)>
            {
                ($"Gamma {m} aus {e.Quellen} (Nasdaq, ca. 15 Min verzögert) · Stand {e.Stand:HH:mm}", _fettK, Color.White),
                (e.Gesamt >= 0 ? "Positiv " + Mio(e.Gesamt) + " je 1 %: bremst" : "Negativ " + Mio(e.Gesamt) + " je 1 %: beschleunigt",
                    _kleinK, e.Gesamt >= 0 ? Color.FromArgb(0, 220, 120) : Color.FromArgb(255, 90, 90)),
                ("Call-Wand " + ChartInfo.GetPriceString(e.CallWand) + " · Put-Wand " + ChartInfo.GetPriceString(e.PutWand) +
                    (e.Flip.HasValue ? " · Flip " + ChartInfo.GetPriceString(Math.Round((decimal)e.Flip.Value)) : " · kein Flip in ±15 %"),
                    _kleinK, Color.FromArgb(255, 210, 0)),
                ($"Nächster Verfall {e.NaechsterVerfall.ToLocalTime():dd.MM.} · {e.Anzahl} Optionen bis {Tage} Tage · Umrechnung ×{e.Faktor.ToString("0.000", de)}",
                    _kleinK, Color.LightGray),
            };
            // This line appears when the last load failed but the previous result for the same
            // market was kept.
            if (!string.IsNullOrEmpty(e.Fehler)) zeilen.Add((e.Fehler, _kleinK, Color.Orange));
            if (ZusammenspielZeigen && punkte.Count > 0)
            {
                zeilen.Add(("Zusammenspiel", _fettK, Color.FromArgb(255, 210, 0)));
                foreach (var t in punkte)
                    zeilen.Add((t.text, _kleinK, t.wert >= 0 ? Color.FromArgb(0, 220, 120) : Color.FromArgb(255, 120, 120)));
            }

            // Each line is 17 pixels high, and the box is 10 pixels wider than the widest measured
            // line.
            var breite = zeilen.Max(z => ctx.MeasureString(z.t, z.f).Width) + 10;
            var hoehe = zeilen.Count * 17 + 6;
            // When placed right, the box aligns with the edge of the gamma profile, not with the
            // window edge.
            var rect = KastenLinks
                ? new Rectangle(r.Left + KastenRand, r.Bottom - hoehe - 8, breite, hoehe)
                : new Rectangle(sichtbar - breite - KastenRand + 8, r.Bottom - hoehe - 8, breite, hoehe);
            ctx.FillRectangle(Color.FromArgb(235, 12, 12, 12), rect);
            ctx.DrawRectangle(new RenderPen(Color.FromArgb(255, 210, 0), 1), rect);
            for (var i = 0; i < zeilen.Count; i++)
                ctx.DrawString(zeilen[i].t, zeilen[i].f, zeilen[i].c, rect.Left + 5, rect.Top + 3 + i * 17);
        }

        /// <summary>
        /// Skips prices whose y lies outside the chart area. The line stops at the profile edge,
        /// and the label ends 10 pixels left of the profile area.
        /// </summary>
        private void Linie(RenderContext ctx, IChartContainer ch, decimal preis, Color farbe, int dicke, DashStyle stil, string text)
        {
            var y = ch.GetYByPrice(preis, false);
            if (y < ch.Region.Top || y > ch.Region.Bottom) return;
            ctx.DrawLine(new RenderPen(Color.FromArgb(200, farbe), dicke, stil), ch.Region.Left, y, ch.Region.Right - Abstand, y);
            var w = ctx.MeasureString(text, _fett).Width;
            ctx.DrawString(text, _fett, farbe, ch.Region.Right - Abstand - Breite - w - 10, y - 15);
        }

        /// <summary>
        /// Holds the strike, open interest, implied volatility and time in years of one option leg,
        /// plus the ratio of its expiry's forward to the source base.
        /// </summary>
        private sealed class Option
        {
            public double K, Oi, Iv, T, Carry;
            public bool Call;
            public DateTime Verfall;
        }

        /// <summary>
        /// Basis is the nearest-expiry forward in the source's own units and is set whenever Opts
        /// is non-empty.
        /// </summary>
        private sealed class Quelle
        {
            public string Name;
            public double Basis;
            public List<Option> Opts = new();
        }

        /// <summary>
        /// JeStrike maps a bucket price in futures points to net dollar gamma, calls minus puts.
        /// Stand is local time.
        /// </summary>
        private sealed class Ergebnis
        {
            public DateTime Stand;
            public string Markt;
            public string Quellen;
            public double Gesamt, Faktor, Basis;
            public decimal CallWand, PutWand;
            public double? Flip;
            public DateTime NaechsterVerfall;
            public int Anzahl;
            public string Fehler;
            public Dictionary<decimal, double> JeStrike = new();
        }
    }
}
