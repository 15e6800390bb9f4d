/*
 * Tests the GammaBtc indicator against a local EvdeTix.Server.Server that serves Deribit option
 * and DVOL CSVs, and optionally Binance rows, from a temp folder. DeribitDaten builds that server,
 * polls the host's drawing until the timer-driven loads show up, and dates expiries from the
 * server start. Each test loads candles through Chart, waits for a marker text, then checks gamma
 * bars, wall and flip lines, box texts, the interplay list, the journal and status files, and
 * hit-rate lines. Each test calls h.Ende before it returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ATAS.Indicators;
using EvdeTix.Chart;
using EvdeTix.Gamma;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    /// <summary>Ersatz-Server mit Deribit-Daten (und wahlweise Binance) für die Tests von 005 und 011.</summary>
    internal static class DeribitDaten
    {
        /// <summary>Optionen als "Tage,Strike,C/P,IV,OI" mit Leerzeichen getrennt, Underlying 100000.</summary>
        public static EvdeTix.Server.Server Server(string optionen, string dvol = "0,50,50,50,50", string binance = null)
        {
            // Each server gets a fresh temp folder, so tests never read each other's CSV files.
            var o = Directory.CreateTempSubdirectory("evdetix-deribit").FullName;
            // Appends the underlying 100000 to every option, so "2,95000,P,50,200" is written as
            // "2,95000,P,50,200,100000".
            File.WriteAllLines(Path.Combine(o, "deribit_BTC_optionen.csv"), optionen.Split(' ').Select(z => z + ",100000"));
            File.WriteAllText(Path.Combine(o, "deribit_BTC_dvol.csv"), dvol.Replace(' ', '\n'));
            // Without Binance data no file is written, and the indicator then reports Binance as
            // unreachable, as the first test expects.
            if (binance != null) File.WriteAllText(Path.Combine(o, "binance_BTCUSDT.csv"), binance);
            return new EvdeTix.Server.Server(o, FreierPort());
        }

        /// <summary>Zeichnet, bis die Bedingung gilt (die Teile laden auf Timern), höchstens 15 s.</summary>
        public static List<string> Warten(Host h, Func<List<string>, bool> bis)
        {
            // Redraws every 100 ms until the predicate holds or 15 s have passed. It returns the
            // last drawing either way, so the asserts that follow see what was there.
            var uhr = Stopwatch.StartNew();
            List<string> z;
            while (!bis(z = h.Zeichnen()) && uhr.ElapsedMilliseconds < 15000) Thread.Sleep(100);
            return z;
        }

        public static List<string> Warten(Host h, string text) => Warten(h, z => z.Texte().Any(t => t.Contains(text)));

        /// <summary>Verfall um 08:00 UTC, Tage ab dem Start des Servers.</summary>
        public static DateTime Verfall(this EvdeTix.Server.Server s, int tage) => s.Start.Date.AddDays(tage).AddHours(8);
    }

    public class GammaBtcTests
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Four two-day options at IV 50: puts at 95000 (OI 200) and 100000 (OI 20), calls at
        /// 100000 (OI 20) and 105000 (OI 200).
        /// </summary>
        private const string Gamma = "2,95000,P,50,200 2,100000,C,50,20 2,100000,P,50,20 2,105000,C,50,200";

        /// <summary>
        /// Settings from the caller come first. Both data addresses then point at the same test
        /// server.
        /// </summary>
        private static Host Chart(EvdeTix.Server.Server s, IEnumerable<Kerze> kerzen, params (string, string)[] mehr) =>
            Laden(new GammaBtc(), kerzen, "BTCUSDT", 0.1m, mehr.Concat(new[] { ("AdresseDeribit", s.Adresse), ("AdresseBinance", s.Adresse) }).ToArray());

        /// <summary>n Kerzen ab 10:00 im Abstand von min Minuten, Schluss c; die erste spannt tief..hoch auf.</summary>
        private static List<Kerze> Kerzen(int n, decimal c, decimal tief, decimal hoch, int min = 1) =>
            Enumerable.Range(0, n).Select(i => K(Tag.AddHours(10).AddMinutes(i * min), c, i == 0 ? hoch : c + 50, i == 0 ? tief : c - 50, c)).ToList();

        /// <summary>Gamma-Balken als "Mitte-y Farbe" (g grün, r rot), sortiert.</summary>
        private static string Balken(List<string> z) => string.Join(" ", z.Where(l => l.StartsWith("FillRectangle #96")).Select(l => l.Split(' '))
            .Select(f => (int.Parse(f[3]) + int.Parse(f[5]) / 2) + (f[1] == "#9600C878" ? "g" : "r")).OrderBy(x => x));

        /// <summary>
        /// Undiscounted Black-Scholes gamma with σ fixed at 0.5 to match IV 50: so is σ√t, and
        /// 0.125 is σ²/2. The 1/√(2π) factor is left out because it cancels when two gammas are
        /// compared.
        /// </summary>
        private static double G(double s, double k, double t)
        {
            double so = 0.5 * Math.Sqrt(t), d1 = (Math.Log(s / k) + 0.125 * t) / so;
            return Math.Exp(-d1 * d1 / 2) / (s * so);
        }

        [Fact]
        public void GammaJeStrike_Waende_Flip_Kasten()
        {
            using var s = DeribitDaten.Server(Gamma);
            var h = Chart(s, Kerzen(5, 100000, 94000, 106000));
            // Gamma and Binance load on separate timers, so the wait needs both texts.
            var z = DeribitDaten.Warten(h, l => l.Texte().Any(t => t.StartsWith("Binance nicht")) && l.Texte().Any(t => t.StartsWith("Gamma Deribit")));
            // y = (106000 − Preis) / 20: 105000 → 50, 100000 → 300 (Call und Put heben sich auf: grün, schmal), 95000 → 550
            Assert.Equal("300g 50g 550r", Balken(z));
            // This is the narrow 100000 bar: its top at 293 plus half its height of 14 puts its
            // centre at y 300.
            Assert.Contains("FillRectangle #9600C878 1023 293 2 14", z);
            Assert.Contains("DrawLine #C800DC78/2/Solid 0 50 1025 50", z);
            Assert.Contains("DrawLine #C8FF5050/2/Solid 0 550 1025 550", z);
            var t = z.Texte();
            Assert.Contains("Call-Wand 105000.0", t);
            Assert.Contains("Put-Wand 95000.0", t);
            // Flip: wo Γ(105000) = Γ(95000), genau gerechnet
            var tj = (s.Verfall(2) - DateTime.UtcNow).TotalDays / 365;
            double a = 99000, b = 101000;
            // Bisection over 99000..101000. Where the 105000 gamma is still the smaller one, the
            // flip lies higher, so the lower bound moves up. Fifty halvings shrink the 2000 span
            // far below one dollar.
            for (var i = 0; i < 50; i++) if (G((a + b) / 2, 105000, tj) < G((a + b) / 2, 95000, tj)) a = (a + b) / 2; else b = (a + b) / 2;
            // Takes the text after the 11 characters of "Gamma-Flip " and parses it with the
            // invariant culture.
            var flip = double.Parse(t.Single(x => x.StartsWith("Gamma-Flip "))[11..], Inv);
            Assert.InRange(flip, Math.Round(a) - 1, Math.Round(a) + 1);
            // The dashed flip line must sit within one pixel of (106000 − flip) / 20.
            Assert.Contains(z, l => l.StartsWith("DrawLine #C8FFD200/1/Dash 0 ") && Math.Abs(int.Parse(l.Split(' ')[3]) - (106000 - flip) / 20) <= 1);
            Assert.Contains(t, x => x.StartsWith("Gamma Deribit · Stand"));
            Assert.Contains(t, x => x.StartsWith("Positiv ") && x.EndsWith(" Mio $ je 1 %: bremst"));
            Assert.Contains($"Call-Wand 105000.0 · Put-Wand 95000.0 · Flip {flip.ToString("0.0", Inv)}", t);
            Assert.Contains($"Nächster Verfall {s.Verfall(2).ToLocalTime():dd.MM. HH:mm} · 4 Optionen bis 30 Tage", t);
            Assert.Contains("Binance nicht erreichbar: HttpRequestException", t);
            h.Ende();
        }

        /// <summary>
        /// Expiries fall at 1, 8, 15, 22, 29 and 45 days. Tage 30 keeps five, 60 keeps all six, and
        /// 5 keeps only the one-day expiry; the next expiry stays day 1 in every case.
        /// </summary>
        [Theory]
        [InlineData(30, 5)]
        [InlineData(60, 6)]
        [InlineData(5, 1)]
        public void Verfall_Tagestellen_und_Tage_Filter(int tage, int anzahl)
        {
            // Verfälle 1 bis 29 Tage im Abstand 7 treffen ein- und zweistellige Tage im Namen (5JAN27, 27DEC26)
            using var s = DeribitDaten.Server("1,100000,C,50,10 8,100000,C,50,10 15,100000,C,50,10 22,100000,C,50,10 29,100000,C,50,10 45,100000,C,50,10");
            var h = Chart(s, Kerzen(3, 100000, 99000, 101000), ("Tage", tage.ToString()), ("OiZeigen", "false"));
            var t = DeribitDaten.Warten(h, "Nächster Verfall").Texte();
            Assert.Contains($"Nächster Verfall {s.Verfall(1).ToLocalTime():dd.MM. HH:mm} · {anzahl} Optionen bis {tage} Tage", t);
            h.Ende();
        }

        [Theory]
        // Gamma je Strike = Call − Put, über alle Verfälle; Call-Wand nach Gamma (nicht nach OI): 110000 mit 300 OI liegt weit weg
        [InlineData("2,100000,C,50,30 2,100000,P,50,10 9,97000,C,50,10 2,97000,P,50,40 2,110000,C,50,300 9,103000,P,50,5", "0g 210r 300g 390r", "100000.0", "97000.0")]
        // ohne Puts: keine Put-Wand-Linie
        [InlineData("2,100000,C,50,30 2,104000,C,50,30", "180g 300g", "100000.0", null)]
        public void Vorzeichen_je_Call_Put_und_Waende(string optionen, string balken, string call, string put)
        {
            using var s = DeribitDaten.Server(optionen);
            // The axis spans 90000..110000 on 600 px, so y = (110000 − price) × 0.03: 110000 → 0,
            // 103000 → 210, 100000 → 300, 97000 → 390. At 100000 call OI 30 minus put 10 stays
            // green; at 97000 call 10 minus put 40 turns red.
            var h = Chart(s, Kerzen(3, 100000, 90000, 110000), ("OiZeigen", "false"));
            var z = DeribitDaten.Warten(h, "Gamma Deribit");
            Assert.Equal(balken, Balken(z));
            var t = z.Texte();
            Assert.Contains("Call-Wand " + call, t);
            Assert.Equal(put != null, t.Contains("Put-Wand " + put));
            h.Ende();
        }

        [Fact]
        public void Zusammenspiel_SitzungsVwap_Buch_Zaehlen()
        {
            using var s = DeribitDaten.Server("2,98000,C,50,100 2,99000,C,50,100 2,100000,C,50,100 2,101000,C,50,100 2,102000,C,50,100");
            // Vortag weit weg (zählt nicht zum VWAP), heute 99000 und 101000 je 50: VWAP 100000, SD 1000
            var kerzen = new List<Kerze> { K(Tag.AddHours(-1), 105000, 105000, 105000, 105000, 500, 0, (105000m, 500m)) };
            kerzen.AddRange(Enumerable.Range(0, 2).Select(i => K(Tag.AddMinutes(i), 100000, 102000, 98000, 100000, 100, 0, (99000m, 50m), (101000m, 50m))));
            var h = Chart(s, kerzen, ("OiZeigen", "false"));
            // The 100 bid at 98050 is credited to the 98000 strike, as the expected "100 BTC Kauf"
            // row shows.
            h.Buch(Tag.AddMinutes(2), MarketDataType.Bid, 98050, 100);
            h.Buch(Tag.AddMinutes(2), MarketDataType.Ask, 102000, 99);
            var z = DeribitDaten.Warten(h, "Zusammenspiel");
            var t = z.Texte();
            // je Strike ein Grund aus dem VWAP-Band, die Call-Wand einer dazu, 100 BTC Kauf einer; die 99 BTC Verkauf zählen nicht.
            // Die drei mit den meisten Gründen, bei Gleichstand das größere Gamma: 99000 (−1 SD) fällt als vierter weg.
            var i = t.IndexOf("Zusammenspiel");
            Assert.Equal(new[] { "100000.0 Call-Wand · VWAP", "98000.0 Gamma grün · VWAP −2 · 100 BTC Kauf", "101000.0 Gamma grün · VWAP +1" }, t.Skip(i + 1).Take(3));
            Assert.DoesNotContain(t, x => x.StartsWith("99000.0 ") || x.StartsWith("102000.0 "));
            // gelbe Rahmen um die drei, y = (105000 − Preis) × 600 / 7000
            Assert.Equal(new[] { 343, 429, 600 }, z.Where(l => l.StartsWith("DrawRectangle #FFFFD200/2/Solid")).Select(l => int.Parse(l.Split(' ')[3]) + 9).OrderBy(y => y));
            h.Ende();
        }

        [Fact]
        public void BinanceZeilen()
        {
            // alle 5 Minuten bis jetzt: Kurs 100000 + 5·m, OI 200000 + 10·m, Funding 0.0001
            var binance = string.Join("\n", Enumerable.Range(0, 61).Select(i => -5 * i).Select(m =>
                $"{m},{100000 + 5 * m},{100010 + 5 * m},{99990 + 5 * m},{100000 + 5 * m},100,{10_000_000 + 500 * m},50,{200000 + 10 * m},0.0001"));
            using var s = DeribitDaten.Server(Gamma, binance: binance);
            var h = Chart(s, Kerzen(3, 100000, 99000, 101000));
            var t = DeribitDaten.Warten(h, "Binance ·").Texte();
            // One hour back (m = −60) the OI is 199400, so 600 / 199400 ≈ +0,3 %. Four hours back
            // it is 197600, giving +1,2 %. The price moves 99700 → 100000, or +0,3 %, and funding
            // 0.0001 shows as 0,010 %.
            Assert.Contains("Binance · OI 1 h +0,3 % · 4 h +1,2 % · Funding +0,010 %", t);
            Assert.Contains("Kurs 1 h +0,3 % · Kurs ↑ und OI ↑: neue Käufer kommen dazu", t);
            h.Ende();
        }

        /// <summary>Lädt 25 Kerzen bei start und spielt danach live: Kerze N mit den Preisen n (Menge je 150), Kerze N+1 bei p; die dritte
        /// öffnende Kerze löst die Auswertung nach einer Minute aus.</summary>
        private static Host Live(EvdeTix.Server.Server s, decimal start, decimal[] n, decimal p, int min = 1, decimal menge = 150, params (string, string)[] mehr)
        {
            // Builds 25 candles from 10:00 at the start price, min minutes apart, with the OI
            // display turned off.
            var h = Chart(s, Kerzen(25, start, start - 50, start + 50, min), mehr.Append(("OiZeigen", "false")).ToArray());
            // Waits for the gamma levels before any live trade arrives.
            DeribitDaten.Warten(h, "Gamma Deribit");
            // t0 is the open of candle N, the 26th candle.
            var t0 = Tag.AddHours(10).AddMinutes(25 * min);
            // Buys arrive at 10 s, 20 s, … inside candle N, each of size menge.
            for (var i = 0; i < n.Length; i++) h.Handel(t0.AddSeconds(10 * (i + 1)), n[i], menge, TradeDirection.Buy);
            // One trade 30 s into the next period opens candle N+1 at price p.
            h.Handel(t0.AddSeconds(60 * min + 30), p, 1, TradeDirection.Buy);
            // For M1 a trade at 120 s opens the third candle. With longer periods, 120 s still
            // falls inside candle N.
            if (min == 1) h.Handel(t0.AddSeconds(120), p, 1, TradeDirection.Buy);
            return h;
        }

        [Fact]
        public void Tagebuch_Zeilen_Stand_und_Kastenzeile()
        {
            var tagebuch = Path.Combine(Dokumente, "gamma_tagebuch.csv");
            var datei = Path.Combine(Dokumente, "gamma_stand_BTC.txt");
            // Both files are removed first, so the last journal line and the status file come from
            // this run.
            File.Delete(tagebuch);
            File.Delete(datei);
            using var s = DeribitDaten.Server("2,95000,P,50,50 2,100000,C,50,100 2,105000,C,50,50");
            var h = Live(s, 99800, new[] { 99900m, 100100m }, 100300, mehr: ("Auswertung", "1"));
            var zeile = File.ReadAllLines(tagebuch).Last().Split(';');
            Assert.Equal(new[] { "BTCUSDT", "100000", "gruen" }, zeile[1..4]);
            // 300 is the volume of candle N, two buys of 150, set against the average of 100 for
            // the earlier candles.
            Assert.Equal(new[] { "nach oben", "Schluss drueber", "300", "100", "1", "100300.0", "durchgelaufen", "M1" }, zeile[5..]);
            // der Stand wird gleich nach dem Laden geschrieben: warten, bis er ganz da ist
            string[] stand = null;
            // The file may be caught half written, so the wait also requires exactly five fields.
            DeribitDaten.Warten(h, _ => File.Exists(datei) && (stand = File.ReadAllText(datei).Split(';')).Length == 5);
            // Fields 2 and 3 hold the call wall and the put wall.
            Assert.Equal(new[] { "100000", "95000" }, stand[2..4]);
            // The entry time is t0 + 20 s: the second trade, at 100100, is the first one above the
            // 100000 level.
            Assert.Contains(h.Zeichnen().Texte(), t => t.StartsWith($"Tagebuch {Tag.AddHours(10).AddMinutes(25).AddSeconds(20).ToLocalTime():HH:mm}: 100000.0 grün ↑ durchgelaufen"));
            h.Ende();
        }

        /// <summary>
        /// Candle N either closes beyond 100000 or only touches it, and p, the price of candle N+1,
        /// sets the outcome. For example, crossing up and then 99900 reads "gedreht", while 100150
        /// reads "unklar".
        /// </summary>
        [Theory]
        [InlineData(99800, "99900 100100", 100300, "↑ durchgelaufen")]
        [InlineData(99800, "99900 100100", 99900, "↑ gedreht")]
        [InlineData(99800, "99900 100100", 100150, "↑ unklar")]
        [InlineData(99800, "100050 99950", 100300, "↑ doch durchgelaufen")]
        [InlineData(99800, "100050 99950", 99950, "↑ abgeprallt")]
        [InlineData(100200, "100100 99900", 99700, "↓ durchgelaufen")]
        [InlineData(100200, "99950 100050", 100100, "↓ abgeprallt")]
        public void Tagebuch_Kreuzen_Beruehren_Ergebnis(int start, string n, int p, string ergebnis)
        {
            using var s = DeribitDaten.Server("2,100000,C,50,100");
            var h = Live(s, start, n.Split(' ').Select(decimal.Parse).ToArray(), p, mehr: ("Auswertung", "1"));
            Assert.Contains(h.Zeichnen().Texte(), t => t.StartsWith("Tagebuch ") && t.Contains(": 100000.0 grün " + ergebnis));
            h.Ende();
        }

        /// <summary>
        /// Rows are timeframe;kind;volume;cases;through;turned. M5 beruehrt wenig 30;6;18 reads as
        /// 18 of 30 = 60 % turned, and schluss viel 20;7 as 35 % through. The header line and the
        /// short last line add no rows.
        /// </summary>
        private const string Quoten = "STAND;2026-12-01\nM5;schluss;viel;20;7;10\nM5;schluss;wenig;40;10;20\nM5;beruehrt;viel;10;2;6\nM5;beruehrt;wenig;30;6;18\n" +
            "M15;beruehrt;wenig;8;2;4\nM30;schluss;wenig;50;30;10\nTB;rot;a;12;5;4\nkaputt;x";

        [Fact]
        public void Trefferquote_Zeilen_und_Datei_fehlt()
        {
            var datei = Path.Combine(Dokumente, "trefferquote_BTC.txt");
            // Deleted first to get the "Datei fehlt" line, then written and loaded again.
            File.Delete(datei);
            using var s = DeribitDaten.Server(Gamma);
            var h = Chart(s, Kerzen(5, 96000, 94000, 106000), ("OiZeigen", "false"));
            Assert.Contains("Trefferquote: Datei fehlt (trefferquote.py laufen lassen)", DeribitDaten.Warten(h, "Gamma Deribit").Texte());
            h.Ende();
            File.WriteAllText(datei, Quoten);
            h = Chart(s, Kerzen(5, 96000, 94000, 106000), ("OiZeigen", "false"));
            var t = DeribitDaten.Warten(h, "Trefferquote ·").Texte();
            // The level nearest to the close of 96000 is 95000, and the 1-minute candles are
            // reported as M5.
            var i = t.IndexOf("Trefferquote · runde Marken, 1 Jahr, M5");
            Assert.Equal(new[] {
                "Nächste Marke 95000.0: nur berührt → 60 % drehen",
                "Schluss drüber → 25 % laufen durch, mit viel Volumen 35 %",
                "Eigenes Tagebuch, rotes Gamma: 5 von 12 durchgelaufen · 4 gedreht · zu wenig Fälle" }, t.Skip(i + 1));
            h.Ende();
            File.Delete(datei);
        }

        /// <summary>
        /// M60 has no rows and falls back to M30, marked as a guide value only. M15 has no schluss
        /// viel row, so it shows dashes with 0 cases.
        /// </summary>
        [Theory]
        [InlineData(1, false, 150, "M5", "Schluss drüber, viel Vol.: 35 % durch · 50 % gedreht (20 Fälle)")]
        [InlineData(15, true, 50, "M15", "nur berührt, wenig Vol.: 25 % durch · 50 % gedreht (8 Fälle)")]
        [InlineData(60, false, 50, "M30, hier nur Richtwert", "Schluss drüber, wenig Vol.: 60 % durch · 20 % gedreht (50 Fälle)")]
        [InlineData(15, false, 150, "M15", "Schluss drüber, viel Vol.: – durch · – gedreht (0 Fälle)")]
        public void Trefferquote_nach_Zeitrahmen_Art_und_Volumen(int min, bool beruehrt, int menge, string rahmen, string offen)
        {
            // die Tests dieser Klasse laufen nacheinander; die Datei gehört nur ihnen
            var datei = Path.Combine(Dokumente, "trefferquote_BTC.txt");
            File.WriteAllText(datei, Quoten);
            using var s = DeribitDaten.Server("2,100000,C,50,100");
            // Kerze N: zwei Handel (Menge je menge, Schnitt der Kerzen davor 100: "viel" ab 200), Kerze N+1 öffnet: Eintrag offen
            var h = Live(s, 99800, beruehrt ? new[] { 100050m, 99950m } : new[] { 100050m, 100100m }, 100100, min, menge);
            var t = DeribitDaten.Warten(h, "Trefferquote ·").Texte();
            Assert.Contains("Trefferquote · runde Marken, 1 Jahr, " + rahmen, t);
            Assert.Contains("Offen 100000.0 ↑ " + offen, t);
            h.Ende();
            File.Delete(datei);
        }
    }
}
