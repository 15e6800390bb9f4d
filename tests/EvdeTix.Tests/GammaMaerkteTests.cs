/*
 * Tests GammaMaerkte, which derives gamma levels for ES, NQ and gold futures from Nasdaq option
 * chains of SPY, NDX with QQQ, and GLD. Lauf writes each chain to a temp folder behind a local
 * server, or uses a free port with no server to make the source unreachable. It then loads the
 * indicator on two candles, optionally feeds the order book, and polls until loading ends before
 * returning the drawing. The tests check scaled walls and flip, the status file, market choice,
 * parity and IV filtering, NQ strike merging, and interplay tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ATAS.Indicators;
using EvdeTix.Chart;
using EvdeTix.GammaMaerkte;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class GammaMaerkteTests
    {
        // Kette um 500 (Black-76, 20 %, 7 Tage): Parität bei 500 gibt 500, Call-OI vor allem bei 505, Put-OI bei 495.
        private const string Kette = "7,490,11.93,11.95,0,1.94,1.96,2000\n7,495,8.45,8.47,100,3.45,3.47,5000\n" +
            "7,500,5.63,5.65,100,5.63,5.65,100\n7,505,3.50,3.52,5000,8.50,8.52,100\n7,510,2.03,2.05,2000,12.02,12.04,0";

        /// <summary>
        /// Two candles at 14:00 and 14:30 span the price ± 60, and the given levels are attached to
        /// both. Each candle's volume is set to the number of levels.
        /// </summary>
        private static Kerze[] Kerzen(decimal kurs, params (decimal, decimal)[] stufen) => new[]
        {
            K(Tag.AddHours(14), kurs, kurs + 60, kurs - 60, kurs, stufen.Length, 0, stufen),
            K(Tag.AddHours(14.5), kurs, kurs + 60, kurs - 60, kurs, stufen.Length, 0, stufen)
        };

        /// <summary>Ersatz-Server mit den Ketten (Symbol, Zeilen; null = kein Server), Teil laden, höchstens 10 s auf die Ladung warten.</summary>
        private static List<string> Lauf(string[] ketten, string instrument, Kerze[] kerzen, Action<Host> buch = null,
            params (string, string)[] einst)
        {
            _ = Dokumente;
            var ordner = Directory.CreateTempSubdirectory("nasdaq").FullName;
            // ketten alternates symbol and CSV text. Chain rows are days, strike, call bid, call
            // ask, call OI, put bid, put ask and put OI.
            for (var i = 0; ketten != null && i < ketten.Length; i += 2)
                File.WriteAllText(Path.Combine(ordner, $"nasdaq_{ketten[i]}.csv"), ketten[i + 1]);
            using var s = ketten == null ? null : new EvdeTix.Server.Server(ordner, FreierPort());
            // Without chains no server starts, and the address is a free port nobody listens on,
            // which yields "Nasdaq nicht erreichbar".
            var adresse = s?.Adresse ?? $"http://127.0.0.1:{FreierPort()}";
            var h = Laden(new GammaMaerkte(), kerzen, instrument, 0.25m, einst.Append(("AdresseNasdaq", adresse)).ToArray());
            buch?.Invoke(h);
            var z = h.Zeichnen();
            // Polls up to 100 × 100 ms while "Gamma: lade" is still shown.
            for (var i = 0; i < 100 && z.Texte().Any(t => t.StartsWith("Gamma: lade")); i++, z = h.Zeichnen()) Thread.Sleep(100);
            // The host is ended before returning, so tests check only the returned drawing and any
            // files written.
            h.Ende();
            return z;
        }

        private static List<string> Zusammenspiel(List<string> z) => z.Texte().SkipWhile(t => t != "Zusammenspiel").Skip(1).ToList();

        [Fact]
        public void Job16_GammaProfilEsMitWaendenFlipKastenUndStand()
        {
            var z = Lauf(new[] { "SPY", Kette }, "ESZ6", Kerzen(5000));
            var texte = z.Texte();
            // Faktor 5000 / 500: Strike 505 → 5050 (y 50), 495 → 4950 (y 550)
            Assert.Contains("DrawLine #C800DC78/2/Solid 0 50 1025 50", z);
            Assert.Contains("DrawLine #C8FF5050/2/Solid 0 550 1025 550", z);
            // Größter Balken: Breite 140, durch das Abrunden von 140 · v / v in double auch 139
            Assert.Contains(z, l => l is "FillRectangle #9600C878 885 43 140 14" or "FillRectangle #9600C878 886 43 139 14");
            // The red bar's top at 543 plus 7 gives y 550, the row of the put wall at 4950.
            Assert.Contains(z, l => l.StartsWith("FillRectangle #96E63C3C ") && l.Split(' ')[3] == "543");
            // Flip: Vorzeichenwechsel der Summe zwischen 4987,5 und 5000, linear dazwischen 4997,4
            Assert.Contains("DrawLine #C8FFD200/1/Dash 0 313 1025 313", z);
            Assert.Contains("Gamma-Flip 4997.00", texte);
            Assert.Contains("Call-Wand 5050.00 · Put-Wand 4950.00 · Flip 4997.00", texte);
            Assert.Contains(texte, t => t.StartsWith("Gamma ES aus SPY (Nasdaq"));
            Assert.Contains(texte, t => t.EndsWith(" · 8 Optionen bis 30 Tage · Umrechnung ×10,000"));
            // The status file keeps the flip unrounded at 4997.4, while the text shows 4997.00.
            // The first field is a time within the last minute.
            var stand = File.ReadAllText(Path.Combine(Dokumente, "gamma_stand_ES.txt")).Split(';');
            Assert.InRange(DateTime.Parse(stand[0]).ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(new[] { "5050", "4950", "4997.4" }, stand[2..]);

            Assert.Contains("Nasdaq nicht erreichbar: HttpRequestException", Lauf(null, "ESZ6", Kerzen(5000)).Texte());
        }

        [Fact]
        public void Job17_ZusammenspielMitVwapBaendernUndOrderbuch()
        {
            // VWAP 5000 mit 1 SD 50: +1 auf der Call-Wand 5050, −1 auf der Put-Wand 4950; 400 im Ask bei 5050
            var z = Lauf(new[] { "SPY", Kette }, "ES", Kerzen(5000, (4950, 1), (5050, 1)),
                h => h.Buch(Tag, MarketDataType.Ask, 5050, 400));
            var zs = Zusammenspiel(z);
            Assert.Equal("5050.00 Call-Wand · VWAP +1 · 400 Verkauf", zs[0]);
            Assert.Contains("4950.00 Put-Wand · VWAP −1", zs);
            // Box tops at 41 and 541 are the wall rows 50 and 550 minus 9.
            var rahmen = z.Where(l => l.StartsWith("DrawRectangle #FFFFD200/2/Solid ")).Select(l => l.Split(' ')[3]).ToList();
            Assert.Contains("41", rahmen);
            Assert.Contains("541", rahmen);
        }

        [Theory]
        [InlineData("ESZ6", "Automatisch", "Gamma ES aus SPY ")]
        [InlineData("MESH7", "Automatisch", "Gamma ES aus SPY ")]
        [InlineData("NQZ6", "Automatisch", "Gamma NQ aus NDX + QQQ ")]
        [InlineData("MNQH7", "Automatisch", "Gamma NQ aus NDX + QQQ ")]
        [InlineData("GCG7", "Automatisch", "Gamma Gold aus GLD ")]
        [InlineData("MGCG7", "Automatisch", "Gamma Gold aus GLD ")]
        [InlineData("XAUUSD", "Automatisch", "Gamma Gold aus GLD ")]
        [InlineData("Gold Spot", "Automatisch", "Gamma Gold aus GLD ")]
        [InlineData("CLZ6", "Automatisch", "Gamma: Markt nicht erkannt, in den Einstellungen ES, NQ oder Gold wählen")]
        [InlineData("CLZ6", "Gold", "Gamma Gold aus GLD ")]
        [InlineData("ESZ6", "NQ", "Gamma NQ aus NDX + QQQ ")]
        public void MarktAusEinstellungOderInstrument(string instrument, string markt, string titel)
        {
            // All four underlyings are served, so any market choice finds data. An explicit Markt
            // setting wins over the instrument name, and CLZ6 with Automatisch is not recognised.
            var z = Lauf(new[] { "SPY", Kette, "NDX", Kette, "QQQ", Kette, "GLD", Kette }, instrument, Kerzen(5000),
                null, ("Markt", markt));
            Assert.Contains(z.Texte(), t => t.StartsWith(titel));
        }

        [Fact]
        public void ParitaetTerminkursIvKlammerUndGamma()
        {
            // F = 500 + (6,02 − 4,02)·e^(rT) ≈ 502,0015; Faktor 5000 / F = 9,960. IV durch Halbierung zwischen 1 % und
            // 300 %: Call 502 (≈ 15 %) und Call 520 (≈ 250 %) bleiben, der Put 520 unter dem Preis bei 1 % und der
            // Call 480 über dem bei 300 % fallen weg. Dollar-Gamma OI·F·φ(d1)/(σ√T): 9,92 + 0,59 Mio $.
            var z = Lauf(new[] { "SPY", "7,500,6.00,6.04,0,4.00,4.04,0\n7,502,4.02,4.06,1000,0,0,0\n" +
                "7,520,59,61,1000,9,11,1000\n7,480,199,201,1000,0,0,0" },
                "ES", Kerzen(5000));
            var texte = z.Texte();
            // Only two options survive the IV bracket. The factor is 5000 / 502.0015 ≈ 9.960,
            // printed with a decimal comma.
            Assert.Contains(texte, t => t.Contains(" · 2 Optionen bis 30 Tage · Umrechnung ×9,960"));
            Assert.Contains("Positiv +10,5 Mio $ je 1 %: bremst", texte);
            // With no put OI left, the put wall reads 0.00.
            Assert.Contains("Call-Wand 5000.00 · Put-Wand 0.00 · kein Flip in ±15 %", texte);
        }

        /// <summary>
        /// With Stufe 0 the QQQ call at 20341.2 goes onto the 50-point NQ grid at 20350; with Stufe
        /// 10 it goes to 20340. The NDX put at 19999.5 lands on 20000 either way.
        /// </summary>
        [Theory]
        [InlineData("0", "20350.00", "20000.00", "1,005")]
        [InlineData("10", "20340.00", "20000.00", "1,005")]
        public void NqRasterUndZweiteQuelleUmgerechnet(string stufe, string callWand, string putWand, string faktor)
        {
            // NDX 20000 und QQQ 500: QQQ-Strikes ×40. Future 20100: Faktor 1,005. NDX-Put 19900 → 19999,5, QQQ-Call
            // 506 → 20341,2, auf das Raster (NQ 50 Punkte, sonst Stufe).
            var z = Lauf(new[]
            {
                "NDX", "7,20000,225.4,225.42,0,225.4,225.42,0\n7,19900,278.3,278.36,0,178.4,178.42,3000",
                "QQQ", "7,500,5.63,5.65,0,5.63,5.65,0\n7,506,3.16,3.18,50000,9.15,9.17,0"
            }, "NQZ6", Kerzen(20100), null, ("Stufe", stufe));
            var texte = z.Texte();
            Assert.Contains(texte, t => t.StartsWith("Gamma NQ aus NDX + QQQ "));
            Assert.Contains(texte, t => t.StartsWith($"Call-Wand {callWand} · Put-Wand {putWand} · "));
            Assert.Contains(texte, t => t.EndsWith("Umrechnung ×" + faktor));
        }

        /// <summary>
        /// A single VWAP level with volume 1 makes that price the VWAP. At 0.1 % the tolerance
        /// around 5050 is 5.05, so 5055 (5 away) matches and 5056 does not. At 0.2 % it is 10.1,
        /// which covers 5058, and 0 falls back to the half step of 5, which covers 5054. A bid of
        /// 300 at 4950 counts; 299 does not.
        /// </summary>
        [Theory]
        [InlineData(5055, "0.1", 300, "4950.00 Put-Wand · 300 Kauf|5050.00 Call-Wand · VWAP")]
        [InlineData(5056, "0.1", 299, "")]
        [InlineData(5058, "0.2", 0, "5050.00 Call-Wand · VWAP")]
        [InlineData(5054, "0", 0, "5050.00 Call-Wand · VWAP")]
        public void ZusammenspielToleranzUndGrosseOrder(int vwap, string toleranz, int bid, string erwartet)
        {
            // Toleranz: Toleranz % vom Level, mindestens eine halbe Stufe (ES 5); grosse Order bei ES ab 300
            var z = Lauf(new[] { "SPY", Kette }, "ES", Kerzen(5000, (vwap, 1)),
                h => { if (bid > 0) h.Buch(Tag, MarketDataType.Bid, 4950, bid); }, ("Toleranz", toleranz));
            // The list is sorted, so row order does not matter, and an empty list gives "".
            Assert.Equal(erwartet, string.Join("|", Zusammenspiel(z).OrderBy(t => t)));
        }
    }
}
