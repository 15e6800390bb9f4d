/*
 * Tests Gefangen, which turns Binance OI increases into long and short blocks at their candle
 * VWAP, split by taker-buy share. Blocks under water against the last close are drawn with
 * leverage price lines and summary texts. Z formats one data row. Zeichnung serves the rows, loads
 * two candles spanning 96000..104000 and returns the drawing with grouping spaces normalised.
 */
using System.Collections.Generic;
using System.Linq;
using EvdeTix.Gefangen;
using Xunit;
using static EvdeTixTests.Hilfen;
using static EvdeTixTests.OiBtcTests;

namespace EvdeTixTests
{
    public class GefangenTests
    {
        /// <summary>Binance-Zeile: Minute, VWAP (Quote-/Basisvolumen), Taker-Käufe in % von 100, OI (leer = Lücke), Hoch, Tief.</summary>
        static string Z(int min, int vwap, int taker, string oi, int hoch = 0, int tief = 0) =>
            $"{min},{vwap},{(hoch > 0 ? hoch : vwap)},{(tief > 0 ? tief : vwap)},{vwap},100,{vwap * 100},{taker},{oi},0\n";

        /// <summary>Chart 96 000 … 104 000 auf 600 px (75 px je 1000 $), letzter Schluss 100 000.</summary>
        static List<string> Zeichnung(string daten, string instrument = "BTCUSDT")
        {
            // Daten comes from OiBtcTests and serves the rows as Binance data.
            using var s = Daten(daten);
            var h = Warten(Laden(new Gefangen(), new[] { K(Tag, 100000, 104000, 100000, 102000), K(Tag.AddMinutes(5), 102000, 102000, 96000, 100000) },
                instrument, 0.1m, ("AdresseBinance", s.Adresse)));
            // Thousands are grouped with a non-breaking space; replacing it lets texts match "99
            // 000".
            return h.Zeichnen().Select(z => z.Replace('\u00a0', ' ')).ToList();
        }

        [Fact]
        public void Bloecke_Hebel_Linien_und_Kasten()
        {
            // OI-Zuwachs 100 in der Kerze mit VWAP 101 000 (60 % Taker-Käufe) und 100 bei 99 000 (40 %)
            var z = Zeichnung(Z(-15, 101000, 60, "100") + Z(-10, 99000, 40, "200") + Z(-5, 100000, 50, "300"));
            // Longs im Minus über, Shorts im Minus unter dem Schluss; die Blöcke im Plus nicht
            Assert.Equal(new[] { "FillRectangle #AA3A8DFF 0 218 170 14", "FillRectangle #AAFF9F1C 0 368 170 14" },
                z.Where(x => x.StartsWith("FillRectangle #AA")));
            // The prices fit entry × (1 ∓ 1/leverage ± 0.005). For example, 101000 at 20× gives
            // 96455, at y (104000 − 96455) × 0.075 ≈ 566. The 10× prices 91405 and 108405 lie off
            // the chart and get no line.
            Assert.Equal(new[] { "DrawLine #BE3A8DFF/1/Dot 0 566 1200 566", "DrawLine #BE3A8DFF/1/Dot 0 490 1200 490",
                "DrawLine #BEFF9F1C/1/Dot 0 41 1200 41", "DrawLine #BEFF9F1C/1/Dot 0 115 1200 115" }, z.Where(x => x.StartsWith("DrawLine")));
            var t = z.Texte();
            Assert.Equal(2, t.Count(x => x == "60 BTC"));
            Assert.Contains("Shorts 99 000 · 20× ≈ 103 455", t);
            Assert.Contains("Longs 101 000 · 25× ≈ 97 465", t);
            Assert.Contains("Longs im Minus: 60 BTC · Einstieg im Schnitt 101 000", t);
            Assert.Contains("Shorts im Minus: 60 BTC · Einstieg im Schnitt 99 000", t);
            Assert.Contains("Hebel Longs 101 000: 10× 91 405 · 20× 96 455 · 25× 97 465", t);
            // The two increments make up 200 of the 300 BTC OI, or 67 %.
            Assert.Contains("Binance OI 300 BTC · davon 67 % in 30 Tagen entstanden", t);
        }

        [Theory]
        [InlineData("ES", "Gefangene Positionen: nur für Bitcoin")]
        [InlineData("BTCUSDT", "Noch keine Daten von Binance")]
        public void Hinweise(string instrument, string erwartet) =>
            Assert.Equal(new[] { erwartet }, Zeichnung(Z(-5, 100000, 50, "300"), instrument).Texte().Distinct());

        [Fact]
        public void Paarung_ueber_Luecken_Aufteilung_Schliessen_Hebel_erreicht()
        {
            var z = Zeichnung(
                Z(-35, 100000, 50, "", tief: 90000)                       // vor dem ersten Zuwachs: zählt nicht für "erreicht"
                + Z(-30, 101000, 60, "80")                                  // Anfangsbestand 40/40
                + Z(-25, 99000, 60, "180")                                  // +100 bei 101 000: Longs 60, Shorts 40
                + Z(-20, 100000, 75, "280", 103000, 97000)                 // +100 bei 99 000; Hoch/Tief erreichen 25×
                + Z(-15, 100000, 50, "240")                                 // −40 bei 75 % Käufen: Longs ×15/16, Shorts ×3/4
                + Z(-10, 102000, 50, "")                                    // OI-Lücke: der Sprung auf 400 zählt für keine Kerze
                + Z(-5, 100000, 50, "400")).Texte();
            // Longs of 60 × 15/16 = 56.25 show as 56, and shorts of 40 × 3/4 = 30.
            Assert.Contains("Longs im Minus: 56 BTC · Einstieg im Schnitt 101 000", z);
            Assert.Contains("Shorts im Minus: 30 BTC · Einstieg im Schnitt 99 000", z);
            // The −20 row's low of 97000 and high of 103000 pass both 25× prices. The earlier low
            // of 90000 would pass the long 10× at 91405 too, but it comes before the first
            // increase.
            Assert.Contains("Hebel Longs 101 000: 10× 91 405 · 20× 96 455 · 25× 97 465 erreicht", z);
            Assert.Contains("Hebel Shorts 99 000: 10× 108 405 · 20× 103 455 · 25× 102 465 erreicht", z);
            Assert.Equal(new[] { "Shorts 99 000 · 20× ≈ 103 455", "Longs 101 000 · 20× ≈ 96 455" }, z.Where(x => x.Contains("≈")));
        }
    }
}
