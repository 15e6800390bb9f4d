/*
 * Fetches Bitcoin option book summaries and the DVOL index from Deribit's public API on a timer,
 * turns them into per-expiry figures, and draws lines and a text box on the price chart. The timer
 * calls Laden, which parses the option book in Rechnen and Auswerten, adds DVOL and its 24-hour
 * change, and then swaps the finished Ergebnis into _erg under _lock. OnRender copies that
 * reference under the same lock and only reads from it. OnCalculate supplies the session open that
 * anchors the expected-move lines. On instruments that are not Bitcoin, only a notice is drawn.
 */
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvdeTix.OptionenRadar
{
    [DisplayName("EvdeTix Optionen-Radar (BTC, Deribit)")]
    [Category("Order Flow")]
    public class OptionenRadar : Indicator
    {
        /// <summary>
        /// One option contract parsed from the book summary, with its underlying price and time to
        /// expiry as inputs for Delta.
        /// </summary>
        private sealed class Option
        {
            public decimal Strike;
            public bool Call;
            public double Oi;
            /// <summary>
            /// Implied volatility as a fraction, so a mark_iv of 55 is stored as 0.55.
            /// </summary>
            public double Iv;
            public double F;
            /// <summary>
            /// Time to expiry in years, never below one hour.
            /// </summary>
            public double T;
            public DateTime Verfall;
        }

        /// <summary>
        /// Figures for one expiry: total open interest, at-the-money IV, 25-delta skew in
        /// volatility points and the max-pain strike.
        /// </summary>
        private sealed class Verfall
        {
            public DateTime Zeit;
            public double Tage;
            public double Oi;
            public double AtmIv;
            public double Skew;
            public decimal MaxPain;
        }

        /// <summary>
        /// One complete refresh result. Fehler may be set alongside valid data, and it is then
        /// shown as an extra line in the box.
        /// </summary>
        private sealed class Ergebnis
        {
            public DateTime Stand;
            public double Dvol;
            public double Dvol24;
            public double Spot;
            public double PutCall;
            public Verfall Naechster;
            public Verfall Groesster;
            public Verfall Kurz;
            public Verfall Lang;
            public string Fehler;
        }

        /// <summary>
        /// Shared by every instance. Each request gives up after 20 seconds, and the failure is
        /// reported through Fehler.
        /// </summary>
        private static readonly HttpClient Web = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly string[] Monate = { "JAN","FEB","MAR","APR","MAY","JUN","JUL","AUG","SEP","OCT","NOV","DEC" };
        /// <summary>
        /// Used for all box numbers, so the decimal comma and the group separator follow that
        /// culture.
        /// </summary>
        private static readonly CultureInfo At = CultureInfo.GetCultureInfo("de-AT");
        private static readonly Color Lila = Color.FromArgb(190, 120, 255);
        private static readonly Color Hellblau = Color.FromArgb(120, 200, 255);

        private Ergebnis _erg;
        private Timer _timer;
        /// <summary>
        /// Set to 1 while a Laden run is in flight, so that overlapping timer ticks are skipped.
        /// </summary>
        private int _laeuft;
        /// <summary>
        /// Open of the current session's first bar, which is the centre of the ±1σ lines.
        /// </summary>
        private decimal _sitzungOffen;
        private readonly object _lock = new object();
        private readonly RenderFont _klein = new RenderFont("Arial", 9.5f);
        private readonly RenderFont _fett = new RenderFont("Arial", 10f, FontStyle.Bold);
        private readonly RenderFont _linie = new RenderFont("Arial", 9f, FontStyle.Bold);

        /// <summary>
        /// Read only in OnInitialize and clamped to at least 2 minutes, so a change takes effect on
        /// the next initialisation.
        /// </summary>
        [DisplayName("1. Neu laden alle (Minuten)")]
        public int Minuten { get; set; } = 10;

        [DisplayName("2. Kasten zeigen")]
        public bool KastenZeigen { get; set; } = true;

        [DisplayName("3. Kasten links oben (sonst rechts oben)")]
        public bool KastenLinks { get; set; } = true;

        [DisplayName("4. Kasten: Abstand vom Rand (Pixel)")]
        public int KastenRand { get; set; } = 8;

        [DisplayName("5. Kasten: Abstand von oben (Pixel)")]
        public int KastenOben { get; set; } = 175;

        [DisplayName("6. Erwartete Tagesbewegung als Linien")]
        public bool BewegungZeigen { get; set; } = true;

        [DisplayName("7. Max Pain als Linien")]
        public bool MaxPainZeigen { get; set; } = true;

        [DisplayName("8. Abstand der Linien vom rechten Rand (Pixel)")]
        public int Abstand { get; set; } = 175;

        [DisplayName("9. Adresse Deribit")]
        public string AdresseDeribit { get; set; } = "https://www.deribit.com";

        /// <summary>
        /// Hides the built-in data series, so the indicator plots no values; everything visible
        /// comes from OnRender on the final drawing layer.
        /// </summary>
        public OptionenRadar() : base(true)
        {
            DenyToChangePanel = true;
            Panel = "Chart";
            if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries ds)
            {
                ds.IsHidden = true;
                ds.ShowZeroValue = false;
            }
            EnableCustomDrawing = true;
            DrawAbovePrice = false;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        protected override void OnInitialize()
        {
            // Disposes any earlier timer so that re-initialisation does not leave two refresh
            // loops running.
            _timer?.Dispose();
            // The first fetch starts 2 seconds after initialisation. The callback discards the
            // task, so errors must be handled inside Laden.
            _timer = new Timer(state => { _ = Laden(); },
                null, TimeSpan.FromSeconds(2),
                TimeSpan.FromMinutes(Math.Max(2, Minuten)));
        }

        protected override void OnDispose() { _timer?.Dispose(); _timer = null; }

        protected override void OnCalculate(int bar, decimal value)
        {
            // Bar 0 counts as a session start, so the lines still have an anchor before the first
            // session break.
            if (bar == 0 || IsNewSession(bar))
                _sitzungOffen = GetCandle(bar).Open;
        }

        private async Task Laden()
        {
            // Exchange returns the old flag: if another run already holds it, this tick returns
            // without fetching.
            if (Interlocked.Exchange(ref _laeuft, 1) == 1) return;
            try
            {
                Ergebnis erg;
                try
                {
                    var json = await Web.GetStringAsync(
                        AdresseDeribit + "/api/v2/public/get_book_summary_by_currency?currency=BTC&kind=option");
                    erg = Rechnen(json);

                    // DVOL (impliziter Volatilitätsindex) zusätzlich holen
                    try
                    {
                        // A DVOL failure only records Fehler; the option figures from Rechnen are
                        // still published.
                        var jetzt = DateTimeOffset.UtcNow;
                        long bis = jetzt.ToUnixTimeMilliseconds();
                        // The window reaches back 26 hours, so hourly points exist around 24 hours
                        // before the newest one.
                        long seit = bis - 93_600_000L;
                        var s = await Web.GetStringAsync(
                            $"{AdresseDeribit}/api/v2/public/get_volatility_index_data?currency=BTC&start_timestamp={seit}&end_timestamp={bis}&resolution=3600");
                        using var doc = System.Text.Json.JsonDocument.Parse(s);
                        var punkte = doc.RootElement.GetProperty("result").GetProperty("data")
                            .EnumerateArray().ToList();
                        if (punkte.Count > 0)
                        {
                            // Field 4 of the newest point is read as the current index value, and
                            // field 0 is its timestamp in milliseconds.
                            erg.Dvol = punkte[^1][4].GetDouble();
                            double ziel = punkte[^1][0].GetDouble() - 86_400_000.0;
                            // Picks the point whose timestamp is closest to 24 hours before the
                            // newest. Dvol24 is the change in index points, e.g. 52.0 − 49.5 =
                            // +2.5.
                            var alt = punkte.OrderBy(x => Math.Abs(x[0].GetDouble() - ziel)).First();
                            erg.Dvol24 = erg.Dvol - alt[4].GetDouble();
                        }
                    }
                    catch (Exception ex) { erg.Fehler = "DVOL nicht erreichbar: " + ex.GetType().Name; }
                    // Publishes a fully built result in one reference swap, so OnRender never sees
                    // a half-filled Ergebnis.
                    lock (_lock) _erg = erg;
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        // Keeps the last good figures and only attaches the error. If nothing was
                        // loaded yet, an empty result makes OnRender show the error text.
                        _erg ??= new Ergebnis();
                        _erg.Fehler = "Deribit nicht erreichbar: " + ex.GetType().Name;
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _laeuft, 0);
            }

            // Runs after the guard is released. A redraw failure is ignored, so it cannot affect
            // the next refresh.
            try
            {
                if (ChartInfo?.PriceChartContainer != null)
                    RedrawChart(new RedrawArg(ChartInfo.PriceChartContainer.Region));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Standard normal cumulative distribution, built from the error function.
        /// </summary>
        private static double N(double x) => 0.5 * (1 + Erf(x / Math.Sqrt(2)));

        private static double Erf(double x)
        {
            // A polynomial approximation that is computed for |x| and mirrored, because erf is an
            // odd function.
            double a = 1.0 / (1.0 + 0.3275911 * Math.Abs(x));
            double y = 1.0 - (((((1.061405429 * a - 1.453152027) * a) + 1.421413741) * a - 0.284496736) * a + 0.254829592) * a * Math.Exp(-x * x);
            return x >= 0 ? y : -y;
        }

        private static double Delta(Option o)
        {
            // Black-Scholes d1 on the underlying price with no interest rate. Call delta is N(d1),
            // which lies in 0..1, and put delta is N(d1) − 1, which lies in −1..0.
            double d = (Math.Log(o.F / (double)o.Strike) + 0.5 * o.Iv * o.Iv * o.T) / (o.Iv * Math.Sqrt(o.T));
            return o.Call ? N(d) : N(d) - 1.0;
        }

        private static Verfall Auswerten(List<Option> g)
        {
            double f = g[0].F;
            // All options in a group share one expiry, so the first option's T and F stand for the
            // whole chain.
            var v = new Verfall { Zeit = g[0].Verfall, Tage = g[0].T * 365, Oi = g.Sum(o => o.Oi) };
            // At-the-money IV is the IV of whichever option, call or put, has its strike nearest
            // the underlying price.
            v.AtmIv = g.OrderBy(o => Math.Abs((double)o.Strike - f)).First().Iv;
            var calls = g.Where(o => o.Call).ToList();
            var puts = g.Where(o => !o.Call).ToList();
            if (calls.Count > 0 && puts.Count > 0)
            {
                // Takes the call whose delta is nearest +0.25 and the put nearest −0.25. A
                // negative skew means the puts carry the higher IV.
                var c = calls.OrderBy(o => Math.Abs(Delta(o) - 0.25)).First();
                var p = puts.OrderBy(o => Math.Abs(Delta(o) + 0.25)).First();
                // If the chain lacks either calls or puts, Skew stays 0, which SkewDeutung reads
                // as balanced.
                v.Skew = (c.Iv - p.Iv) * 100.0;
            }
            double best = double.MaxValue;
            // Max pain is the strike at which all options together would pay out least at expiry.
            // Example: a 90k call with OI 10 and a 100k put with OI 5. At 90k the payout is 5 ×
            // 10000 = 50000, and at 100k it is 10 × 10000 = 100000, so the result is 90k. On a
            // tie, the earlier strike is kept.
            foreach (decimal k in g.Select(o => o.Strike).Distinct())
            {
                double w = g.Sum(o => o.Oi * (double)(o.Call
                    ? Math.Max(0m, k - o.Strike) : Math.Max(0m, o.Strike - k)));
                if (w < best) { best = w; v.MaxPain = k; }
            }
            return v;
        }

        private static Ergebnis Rechnen(string json)
        {
            var jetzt = DateTime.UtcNow;
            var opt = new List<Option>();
            using (var doc = System.Text.Json.JsonDocument.Parse(json))
            {
                foreach (var el in doc.RootElement.GetProperty("result").EnumerateArray())
                {
                    string name = el.GetProperty("instrument_name").GetString();
                    string[] t = name?.Split('-');
                    // Only names with four dash-separated parts (underlying, date, strike, C or P)
                    // are used.
                    if (t == null || t.Length != 4) continue;
                    string d = t[1];
                    // The date part ends in month and two-digit year. For 27DEC24 the month is DEC
                    // (12), the year is 2024 and the day is 27. For 5JAN25 the day is 5.
                    int monat = Array.IndexOf(Monate, d.Substring(d.Length - 5, 3)) + 1;
                    if (monat < 1) continue;
                    // Expiry is fixed at 08:00 UTC. Contracts at or past that moment are skipped.
                    var verfall = new DateTime(2000 + int.Parse(d.Substring(d.Length - 2)), monat,
                        int.Parse(d.Substring(0, d.Length - 5)), 8, 0, 0, DateTimeKind.Utc);
                    if (verfall <= jetzt) continue;
                    double iv = el.TryGetProperty("mark_iv", out var ivp) && ivp.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? ivp.GetDouble() / 100.0 : 0;
                    double spot = el.TryGetProperty("underlying_price", out var sp) && sp.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? sp.GetDouble() : 0;
                    double oi = el.TryGetProperty("open_interest", out var oip) && oip.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? oip.GetDouble() : 0;
                    // Options without IV or underlying price are left out. Missing open interest
                    // counts as 0, so such an option still adds to the chain.
                    if (iv <= 0 || spot <= 0) continue;
                    // The one-hour floor on T keeps Delta from dividing by zero close to expiry.
                    opt.Add(new Option
                    {
                        Strike = decimal.Parse(t[2], CultureInfo.InvariantCulture),
                        Call = t[3] == "C",
                        Oi = oi,
                        Iv = iv,
                        F = spot,
                        T = Math.Max((verfall - jetzt).TotalDays / 365.0, 1.0 / 8760),
                        Verfall = verfall
                    });
                }
            }
            // Stand is local time for the box header, while expiries stay in UTC until they are
            // displayed.
            var erg = new Ergebnis { Stand = DateTime.Now };
            if (opt.Count == 0) { erg.Fehler = "Keine Optionen"; return erg; }

            // Chains are sorted by expiry, and chains whose total open interest is zero are
            // dropped before Auswerten runs.
            var ketten = opt.GroupBy(o => o.Verfall).OrderBy(g => g.Key)
                .Select(g => g.ToList()).Where(g => g.Sum(o => o.Oi) > 0).ToList();
            var verfaelle = ketten.Select(Auswerten).ToList();
            // The spot price is the underlying price of the nearest remaining expiry.
            erg.Spot = ketten[0][0].F;
            erg.Naechster = verfaelle[0];
            var bis35 = verfaelle.Where(v => v.Tage <= 35).ToList();
            // The biggest expiry is chosen among those within 35 days, and among all expiries only
            // if none falls in that range.
            erg.Groesster = (bis35.Count > 0 ? bis35 : verfaelle).OrderByDescending(v => v.Oi).First();
            // Kurz and Lang are the expiries nearest 7 and 30 days; both may be the same chain.
            erg.Kurz = verfaelle.OrderBy(v => Math.Abs(v.Tage - 7)).First();
            erg.Lang = verfaelle.OrderBy(v => Math.Abs(v.Tage - 30)).First();

            // The put/call ratio uses individual options within 30 days. If there is no call OI,
            // it is 0 rather than a division by zero.
            var bis30 = opt.Where(o => o.T * 365 <= 30).ToList();
            double callOi = bis30.Where(o => o.Call).Sum(o => o.Oi);
            erg.PutCall = callOi > 0 ? bis30.Where(o => !o.Call).Sum(o => o.Oi) / callOi : 0;
            return erg;
        }

        /// <summary>
        /// Formats with the At culture. A pattern such as "+0.0;−0.0" gives positive values and
        /// zero a plus sign, and negative values the − character.
        /// </summary>
        private static string Z(double v, string f) => v.ToString(f, At);

        /// <summary>
        /// A 24-hour DVOL change of 3 points or more either way counts as a real shift.
        /// </summary>
        private static string DvolDeutung(double d24) => d24 >= 3 ? "Unruhe steigt"
            : d24 <= -3 ? "Ruhe kehrt ein" : "kaum verändert";

        /// <summary>
        /// Skew within ±1 point is balanced, and beyond ±5 it is strong.
        /// </summary>
        private static string SkewDeutung(double s) => s <= -5 ? "Puts deutlich teurer, viele sichern nach unten ab"
            : s < -1 ? "Puts etwas teurer" : s >= 5 ? "Calls deutlich teurer, Jagd nach oben"
            : s > 1 ? "Calls etwas teurer" : "ausgeglichen";

        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            var ch = ChartInfo?.PriceChartContainer;
            if (ch == null) return;
            var r = ch.Region;
            // The check matches BTC or XBT anywhere in the instrument name, ignoring case.
            if (!(InstrumentInfo?.Instrument ?? "").ToUpperInvariant().Contains("BTC")
                && !(InstrumentInfo?.Instrument ?? "").ToUpperInvariant().Contains("XBT"))
            {
                ctx.DrawString("Optionen-Radar: nur für Bitcoin", _klein, Color.Gray, r.Left + 8, r.Top + KastenOben);
                return;
            }
            Ergebnis s;
            // Only the reference is copied under the lock; drawing then works on this snapshot.
            lock (_lock) s = _erg;
            // Naechster is null both before the first load and after a failed first load, so
            // Fehler or a loading notice is shown instead.
            if (s == null || s.Naechster == null)
            {
                ctx.DrawString(s?.Fehler ?? "Optionen-Radar: lade Deribit …", _klein,
                    Color.Gray, r.Left + 8, r.Top + KastenOben);
                return;
            }

            // One-day 1σ move from annualised DVOL. With spot 100000 and DVOL 50, this is 100000 ×
            // 0.5 × √(1/365) ≈ 2617.
            decimal bewegung = s.Dvol > 0
                ? (decimal)(s.Spot * s.Dvol / 100.0 * Math.Sqrt(1.0 / 365))
                : 0;
            // The lines need both a DVOL value and a known session open.
            if (BewegungZeigen && bewegung > 0 && _sitzungOffen > 0)
            {
                Linie(ctx, ch, _sitzungOffen + bewegung, Hellblau, DashStyle.Dash,
                    "Erwartet heute +1σ " + ChartInfo.GetPriceString(Math.Round(_sitzungOffen + bewegung, 0)));
                Linie(ctx, ch, _sitzungOffen - bewegung, Hellblau, DashStyle.Dash,
                    "Erwartet heute −1σ " + ChartInfo.GetPriceString(Math.Round(_sitzungOffen - bewegung, 0)));
            }
            if (MaxPainZeigen)
            {
                Linie(ctx, ch, s.Groesster.MaxPain, Lila, DashStyle.Dash,
                    $"Max Pain {s.Groesster.Zeit.ToLocalTime():dd.MM.} {ChartInfo.GetPriceString(s.Groesster.MaxPain)}");
                // A second, fainter line is drawn only if the nearest expiry differs from the
                // biggest one in both date and price.
                if (s.Naechster.Zeit != s.Groesster.Zeit && s.Naechster.MaxPain != s.Groesster.MaxPain)
                    Linie(ctx, ch, s.Naechster.MaxPain, Color.FromArgb(150, Lila), DashStyle.Dot,
                        $"Max Pain {s.Naechster.Zeit.ToLocalTime():dd.MM.} {ChartInfo.GetPriceString(s.Naechster.MaxPain)}");
            }
            if (!KastenZeigen) return;

            Color dim = Color.FromArgb(215, 215, 215);
            var zeilen = new List<(string t, RenderFont f, Color c)> {
                ($"Optionen-Radar · Deribit · Stand {s.Stand:HH:mm}", _fett, Color.White)
            };
            // The DVOL row and the expected-move row appear only when DVOL was loaded.
            if (s.Dvol > 0)
            {
                zeilen.Add(($"DVOL {Z(s.Dvol, "0.0")} (24 h {Z(s.Dvol24, "+0.0;−0.0")}): {DvolDeutung(s.Dvol24)}", _klein,
                    s.Dvol24 >= 3 ? Color.FromArgb(255, 150, 80) : s.Dvol24 <= -3 ? Color.FromArgb(0, 220, 120) : dim));
                zeilen.Add(("Erwartet heute ±" + Z((double)bewegung, "#,0") + " $ (1σ, rund 2 von 3 Tagen)", _klein, Hellblau));
            }
            zeilen.Add(($"Skew 25Δ {s.Kurz.Zeit.ToLocalTime():dd.MM.}: {Z(s.Kurz.Skew, "+0.0;−0.0")} · {SkewDeutung(s.Kurz.Skew)}", _klein,
                s.Kurz.Skew <= -5 ? Color.FromArgb(255, 120, 120) : s.Kurz.Skew >= 5 ? Color.FromArgb(0, 220, 120) : dim));
            // Short-dated ATM IV above longer-dated ATM IV is flagged as near-term fear.
            bool angst = s.Kurz.AtmIv > s.Lang.AtmIv;
            zeilen.Add(($"IV {Z(s.Kurz.Tage, "0")} T {Z(s.Kurz.AtmIv * 100, "0.0")} % · {Z(s.Lang.Tage, "0")} T {Z(s.Lang.AtmIv * 100, "0.0")} %: " +
                (angst ? "kurzfristig Angst" : "normal, ruhig"), _klein, angst ? Color.FromArgb(255, 150, 80) : dim));
            zeilen.Add(($"Max Pain {s.Groesster.Zeit.ToLocalTime():dd.MM.} ({Z(s.Groesster.Oi, "#,0")} BTC OI): {ChartInfo.GetPriceString(s.Groesster.MaxPain)}", _klein, Lila));
            if (s.Naechster.Zeit != s.Groesster.Zeit)
                zeilen.Add(($"Max Pain {s.Naechster.Zeit.ToLocalTime():dd.MM. HH:mm} (nächster): {ChartInfo.GetPriceString(s.Naechster.MaxPain)}", _klein, Color.FromArgb(200, Lila)));
            zeilen.Add(("Put/Call OI bis 30 T: " + Z(s.PutCall, "0.00") + (s.PutCall > 1 ? " · mehr Puts offen" : " · mehr Calls offen"), _klein, dim));
            if (!string.IsNullOrEmpty(s.Fehler))
                zeilen.Add((s.Fehler, _klein, Color.Orange));
            // The box width follows the longest measured row plus padding, and each row takes 17
            // pixels.
            int breit = zeilen.Max(z => ctx.MeasureString(z.t, z.f).Width) + 10;
            int hoch = zeilen.Count * 17 + 6;
            // On the right side, the box sits left of the Abstand margin, so it does not overlap
            // the line labels' zone.
            var box = KastenLinks
                ? new Rectangle(r.Left + KastenRand, r.Top + KastenOben, breit, hoch)
                : new Rectangle(r.Right - Abstand - breit - KastenRand, r.Top + KastenOben, breit, hoch);
            ctx.FillRectangle(Color.FromArgb(235, 12, 12, 12), box);
            ctx.DrawRectangle(new RenderPen(Lila, 1), box);
            for (int i = 0; i < zeilen.Count; i++)
                ctx.DrawString(zeilen[i].t, zeilen[i].f, zeilen[i].c, box.Left + 5, box.Top + 3 + i * 17);
        }

        private void Linie(RenderContext ctx, IChartContainer ch, decimal preis, Color farbe, DashStyle stil, string text)
        {
            // Lines whose price falls outside the visible region are not drawn.
            int y = ch.GetYByPrice(preis, false);
            var r = ch.Region;
            if (y < r.Top || y > r.Bottom) return;
            ctx.DrawLine(new RenderPen(Color.FromArgb(190, farbe), 1, stil), r.Left, y, r.Right - Abstand, y);
            int b = ctx.MeasureString(text, _linie).Width;
            // The label is right-aligned so that it ends 160 pixels before the line's right end,
            // and it sits 14 pixels above the line.
            ctx.DrawString(text, _linie, farbe, r.Right - Abstand - 150 - b - 10, y - 14);
        }
    }
}
