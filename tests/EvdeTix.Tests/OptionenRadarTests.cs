/*
 * Runs the options radar against a local server that serves option and DVOL data, then waits for a
 * drawing that contains a given text. It checks the level lines and every info-box line against
 * hand-computed numbers. A second chart, pointed at a port with nothing listening, checks the
 * error text.
 */
using System;
using System.Globalization;
using System.Linq;
using EvdeTix.Chart;
using EvdeTix.OptionenRadar;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class OptionenRadarTests
    {
        /// <summary>
        /// The expected box numbers use a comma decimal and dot grouping, matching the study's
        /// output.
        /// </summary>
        private static readonly CultureInfo At = CultureInfo.GetCultureInfo("de-AT");

        // Vortag öffnet bei 99000, die Sitzung bei 100000; Chart 96000..104000: y = (104000 − Preis) × 0,075
        private static Host Chart(string adresse) => Laden(new OptionenRadar(), new[] { K(Tag.AddHours(-1), 99000, 99000, 99000, 99000),
            K(Tag, 100000, 104000, 96000, 100000), K(Tag.AddMinutes(1), 100000, 100100, 99900, 100000) }, "BTCUSDT", 0.1m, ("AdresseDeribit", adresse));

        [Fact]
        public void Radar_Dvol_Bewegung_MaxPain_Kasten_und_Fehler()
        {
            // Options read as days to expiry, strike, call or put, IV and OI; DVOL points read as
            // minutes from now and four values, the last of which is used.
            using var s = DeribitDaten.Server("2,101000,C,55,5 2,101000,P,56,5 7,102000,C,50,10 7,105000,C,51,20 7,110000,C,53,10 7,96000,C,58,5 " +
                "7,90000,P,62,10 7,96000,P,57,30 7,99000,P,54,15 28,100000,C,48,40 28,100000,P,49,10", "-1440,50,53,49,52 -720,52,54,51,53 0,53,56,52,55.5");
            var h = Chart(s.Adresse);
            var z = DeribitDaten.Warten(h, "DVOL");
            // 1σ = 100000 × 55,5 % × √(1/365) = 2905
            Assert.Contains("DrawLine #BE78C8FF/1/Dash 0 82 1025 82", z);
            Assert.Contains("DrawLine #BE78C8FF/1/Dash 0 518 1025 518", z);
            // The max pain of the largest expiry by OI (7 days, 100 contracts), 99000, is dashed
            // at y 375; the nearest expiry's 101000 is dotted at y 225.
            Assert.Contains("DrawLine #BEBE78FF/1/Dash 0 375 1025 375", z);
            Assert.Contains("DrawLine #BEBE78FF/1/Dot 0 225 1025 225", z);
            string D(int tage, string f = "dd.MM.") => s.Verfall(tage).ToLocalTime().ToString(f);
            // Days to expiry depend on the current clock, so they are computed at assert time
            // rather than fixed.
            string T(int tage) => (s.Verfall(tage) - DateTime.UtcNow).TotalDays.ToString("0", At);
            var t = z.Texte();
            Assert.Equal(new[] { "Erwartet heute +1σ 102905.0", "Erwartet heute −1σ 97095.0", $"Max Pain {D(7)} 99000.0", $"Max Pain {D(2)} 101000.0" }, t.Take(4));
            Assert.StartsWith("Optionen-Radar · Deribit · Stand ", t[4]);
            // DVOL 55.5 against 52 at −1440 min gives +3.5; put/call OI within 30 days is 70 puts
            // to 90 calls, which rounds to 0.78.
            Assert.Equal(new[] {
                "DVOL 55,5 (24 h +3,5): Unruhe steigt",
                $"Erwartet heute ±{2905.ToString("#,0", At)} $ (1σ, rund 2 von 3 Tagen)",
                // 25-Delta: Call 105000 (IV 51) gegen Put 96000 (IV 57); ATM-IV des 7-Tage-Verfalls vom Put 99000
                $"Skew 25Δ {D(7)}: −6,0 · Puts deutlich teurer, viele sichern nach unten ab",
                $"IV {T(7)} T 54,0 % · {T(28)} T 48,0 %: kurzfristig Angst",
                $"Max Pain {D(7)} (100 BTC OI): 99000.0",
                $"Max Pain {D(2, "dd.MM. HH:mm")} (nächster): 101000.0",
                "Put/Call OI bis 30 T: 0,78 · mehr Calls offen" }, t.Skip(5));
            h.Ende();

            // Nothing listens on that port, so the request fails and the box shows the exception
            // type instead of data.
            h = Chart("http://127.0.0.1:" + FreierPort());
            Assert.Contains("DrawString Gray 8 175 \"Deribit nicht erreichbar: HttpRequestException\"", DeribitDaten.Warten(h, "nicht erreichbar"));
            h.Ende();
        }

        /// <summary>
        /// At strike 102000 holders receive 4000×10 + 2000×10 = 60000, less than the 80000 at
        /// 100000 or the 120000 at 98000. With 50 days nothing falls within 35 days, so the 60-day
        /// expiry (OI 500, single strike 100000) is used.
        /// </summary>
        [Theory]
        // Max Pain: Auszahlung an die Halter am kleinsten bei 102000; größter Verfall nach OI nur bis 35 Tage, sonst aus allen;
        // Put/Call nur bis 30 Tage (0 ohne Calls); DVOL 24 h: der Punkt am nächsten an 24 h vor dem neuesten (−1400 statt −1490)
        [InlineData(5, "-1490,50,50,50,50 -1400,54,54,54,54 0,60,60,60,60", "DVOL 60,0 (24 h +6,0): Unruhe steigt", 5, "(50 BTC OI): 102000.0", "1,50 · mehr Puts offen")]
        [InlineData(50, "-1490,60,60,60,60 -1400,64,64,64,64 0,60,60,60,60", "DVOL 60,0 (24 h −4,0): Ruhe kehrt ein", 60, "(500 BTC OI): 100000.0", "0,00 · mehr Calls offen")]
        [InlineData(50, "-1490,63,63,63,63 -1400,58,58,58,58 0,60,60,60,60", "DVOL 60,0 (24 h +2,0): kaum verändert", 60, "(500 BTC OI): 100000.0", "0,00 · mehr Calls offen")]
        public void MaxPain_PutCall_Dvol24(int tage, string dvol, string dvolZeile, int groesster, string maxPain, string putCall)
        {
            // −1400 lies 40 min from the 24 h mark and −1490 lies 50, so the changes are 60 − 54,
            // 60 − 64 and 60 − 58.
            using var s = DeribitDaten.Server($"{tage},98000,C,50,10 {tage},100000,C,50,10 {tage},102000,P,50,30 60,100000,C,50,500", dvol);
            var h = Chart(s.Adresse);
            var t = DeribitDaten.Warten(h, "DVOL").Texte();
            Assert.Contains(dvolZeile, t);
            Assert.Contains($"Max Pain {s.Verfall(groesster).ToLocalTime():dd.MM.} {maxPain}", t);
            Assert.Contains("Put/Call OI bis 30 T: " + putCall, t);
            h.Ende();
        }
    }
}
