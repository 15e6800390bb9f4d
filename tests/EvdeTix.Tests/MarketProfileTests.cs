/*
 * Drives the market-profile study with synthetic 30-minute candles and checks its drawing output,
 * given as draw-call strings and texts. The checks cover POC, value area, single prints, initial
 * balance, prior-day levels, day type and opening location. Each test builds candles with P or K,
 * loads them with optional settings and draws once. It then matches exact colours and the pixel
 * rows computed by Y, where one row is one point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;
using EvdeTix.Chart;
using EvdeTix.MarketProfile;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class MarketProfileTests
    {
        // 30-Minuten-Kerzen ab 14:30 UTC (IB-Start); eine Zeile = 4 Ticks = 1.00
        private static DateTime Z(int tag, int i) => Tag.AddDays(tag).AddHours(14.5).AddMinutes(30 * i);

        /// <summary>Je Periode "lo:hi" eine Kerze (Preise 100 + Wert), ab Kerze <paramref name="ab"/> des Tages.</summary>
        private static IEnumerable<Kerze> P(int tag, string p, int ab = 0) =>
            p.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((s, i) =>
            {
                // Each value is offset by 100 and parsed with the invariant culture, so "11.5" and
                // "-2" parse on any system locale.
                var t = s.Split(':').Select(x => 100 + decimal.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                // Open equals low and close equals high; a negative ab puts the first candle
                // before the 14:30 start, as the day-type box test does.
                return K(Z(tag, ab + i), t[0], t[1], t[0], t[1]);
            });

        // y wie im Preisbereich 600 px zwischen Chart-Hoch und -Tief
        private static int Y(decimal p, decimal hoch, decimal tief) => (int)Math.Round((hoch - p) * 600 / (hoch - tief));

        [Fact]
        public void Profil_zeigt_Poc_ValueArea_SinglePrints_Ib_und_Volumen()
        {
            // The periods are 100–102, 101–103, 103–107 and 106–107; rows 104 and 105 are touched
            // only by 103–107, which gives the two single-print rectangles.
            var k = P(0, "0:2,1:3,3:7,6:7").ToList();
            // Replaces the second period with one carrying 500 of 520 volume at 102, so the volume
            // POC line is expected mid-row at 102.5, y = round(4.5 × 600 / 7) = 386.
            k[1] = K(Z(0, 1), 101, 103, 101, 103, 520, 0, (101, 10), (102, 500), (103, 10));
            var z = Laden(new MarketProfile(), k).Zeichnen();
            int Y7(decimal p) => Y(p, 107, 100);
            // The POC rectangle is expected with its top at Y7(104) = round(3 × 600 / 7) = 257.
            Assert.Contains(z, l => l.StartsWith($"FillRectangle #C8FF7800 0 {Y7(104)} 220 "));
            Assert.Equal(2, z.Count(l => l.StartsWith("FillRectangle #AAFFDC00 0 ")));
            // The value-area lines run from x 0 to 900, at 107 (y 0) and 101 (y 514).
            Assert.Contains($"DrawLine #B44682DC/1/Dot 0 {Y7(107)} 900 {Y7(107)}", z);
            Assert.Contains($"DrawLine #B44682DC/1/Dot 0 {Y7(101)} 900 {Y7(101)}", z);
            Assert.Contains(z, l => l.StartsWith("DrawLine #DCE600C8/1/Solid") && l.EndsWith($" {Y7(102.5m)}"));
            // The first two periods span 100–103, so the IB high line lies at y 343 across the
            // full width.
            Assert.Contains($"DrawLine #E600BEFF/2/Solid 0 {Y7(103)} 1200 {Y7(103)}", z);
            var t = z.Texte();
            // Two periods reach the high 107 but only one reaches the low 100, so Poor High is
            // expected and Poor Low is not.
            foreach (var s in new[] { "VPOC", "Poor High", "IB Hoch", "IB Tief", "IB 1,5x", "IB 2x" }) Assert.Contains(s, t);
            Assert.DoesNotContain("Poor Low", t);
        }

        [Fact]
        public void Vortage_Linien_ab_Sitzungsende_mit_naked()
        {
            // Day 1 trades only at 120–125 and never returns to the prior day's levels, so they
            // all stay naked.
            var k = P(0, "0:2,1:3,3:7,6:7").Concat(P(1, "20:25,21:24"));
            var z = Laden(new MarketProfile(), k).Zeichnen();
            // In the chart range 100–125 the prior POC 103.5 lies at y = round(21.5 × 600 / 25) =
            // 516.
            var y = Y(103.5m, 125, 100);
            // The prior-day line starts at x 600, where the prior session ends, not at x 0.
            Assert.Contains($"DrawLine #DCFF7800/2/Solid 600 {y} 1200 {y}", z);
            var t = z.Texte();
            foreach (var s in new[] { "POC 14.12. naked", "VAH 14.12.", "VAL 14.12.", "VPOC 14.12. naked" }) Assert.Contains(s, t);
        }

        [Fact]
        public void Kasten_Tagestyp_Eroeffnung_und_Spannen()
        {
            // The IB is the two periods after the early candle, 107–111 (4.00), and the day range
            // is 107–116 (9.00). The open 108 lies above the prior value area 102–105.
            var k = P(0, "0:4,2:2,2:2").Concat(P(1, "8:9,7:9,8:11,10:16", -1));
            var z = Laden(new MarketProfile(), k).Zeichnen();
            Assert.Contains(z, l => l.StartsWith("FillRectangle #C80F0F0F 8 516 "));
            // The box texts must be the last four drawn, in exactly this order.
            Assert.Equal(new[] { "Market Profile 15.12.", "Trendtag nach oben", "Eröffnung über der Value Area des Vortags",
                "IB-Spanne 4.00  ·  Tagesspanne 9.00" }, z.Texte().TakeLast(4));
        }

        /// <summary>
        /// Example "0:4,2:2,2:2": rows 100–104 count 1,1,3,1,1, so the POC is 102. Rows 102 and 103
        /// give 4 of 7, the 101/104 tie goes up, and 5 ≥ 70 % of 7 ends the area at 102–104.
        /// </summary>
        [Theory]
        [InlineData("0:1,0:1,3:4,3:4,0:4", 1, 0, 3)]  // POC-Gleichstand gleich nah an der Mitte: die untere
        [InlineData("0:6,0:0,4:4,6:6", 4, 2, 6)]      // POC: die der Mitte nächste der stärksten Zeilen
        [InlineData("0:4,2:2,2:2", 2, 2, 4)]          // VA-Gleichstand der Nachbarn: nach oben
        [InlineData("0:4,0:1,2:2", 2, 0, 2)]          // VA: die stärkere Nachbarzeile
        public void Poc_und_ValueArea_Gleichstaende(string perioden, int poc, int val, int vah)
        {
            var k = P(0, perioden).ToList();
            decimal hoch = k.Max(x => x.High), tief = k.Min(x => x.Low);
            var z = Laden(new MarketProfile(), k).Zeichnen();
            // The POC rectangle starts at the top of its row, and the VAH line is the top of the
            // highest VA row.
            Assert.Contains(z, l => l.StartsWith($"FillRectangle #C8FF7800 0 {Y(101 + poc, hoch, tief)} "));
            Assert.Contains(z, l => l.StartsWith($"DrawLine #B44682DC/1/Dot 0 {Y(101 + vah, hoch, tief)} "));
            // The VAL line is the bottom of the lowest VA row, hence 100 rather than 101.
            Assert.Contains(z, l => l.StartsWith($"DrawLine #B44682DC/1/Dot 0 {Y(100 + val, hoch, tief)} "));
        }

        /// <summary>
        /// In "0:1,1:5,5:6" only the middle period touches rows 102–104: a run of three, drawn with
        /// MinSingles 3 and dropped with 4. In "0:2,0:5" the top row 105 is excluded, leaving a run
        /// of two.
        /// </summary>
        [Theory]
        [InlineData("0:1,1:5,5:6", 3, 3)]
        [InlineData("0:1,1:5,5:6", 4, 0)]  // kürzer als MinSingles
        [InlineData("0:5,3:5", 3, 0)]      // die unterste Zeile zählt nie
        [InlineData("0:2,0:5", 3, 0)]      // die oberste Zeile zählt nie
        [InlineData("0:2,0:5", 2, 2)]      // Lauf bis unter die oberste Zeile
        public void SinglePrints_ab_MinSingles_ohne_Rand(string perioden, int minSingles, int anzahl)
        {
            var z = Laden(new MarketProfile(), P(0, perioden), einstellungen: ("MinSingles", minSingles.ToString())).Zeichnen();
            Assert.Equal(anzahl, z.Count(l => l.StartsWith("FillRectangle #AAFFDC00")));
        }

        [Fact]
        public void Beruehrte_Vortage_Marken()
        {
            // Vortag: POC 103.5, VAL 101.5; Kerzen 5 und 6 berühren den POC, die Linie endet an der ersten
            var k = P(0, "0:2,1:3,3:7,6:7").Concat(P(1, "20:25,3:4,3:4,10:12")).ToList();
            // With NurNaked off, the touched POC is still drawn, faded, from x 450 to the first
            // touching candle at x 750. Its label loses "naked", while the untouched VAL runs to
            // the right edge.
            var z = Laden(new MarketProfile(), k, einstellungen: ("NurNaked", "false")).Zeichnen();
            int Y5(decimal p) => Y(p, 125, 100);
            Assert.Contains($"DrawLine #5AFF7800/2/Solid 450 {Y5(103.5m)} 750 {Y5(103.5m)}", z);
            Assert.Contains($"DrawLine #DC78AAFF/1/Dash 450 {Y5(101.5m)} 1200 {Y5(101.5m)}", z);
            var t = z.Texte();
            Assert.Contains("POC 14.12.", t);
            Assert.DoesNotContain("POC 14.12. naked", t);

            // With default settings the touched POC vanishes entirely, while the untouched VAL
            // stays labelled.
            t = Laden(new MarketProfile(), k).Zeichnen().Texte();
            Assert.DoesNotContain(t, s => s.StartsWith("POC 14.12."));
            Assert.Contains("VAL 14.12.", t);

            // live: ein Handel in der laufenden Kerze berührt den POC
            var host = Laden(new MarketProfile(), k.Take(5).Append(K(Z(1, 1), 110, 112, 110, 112)));
            // The sixth slot holds a 110–112 candle that does not reach 103.5, so the POC is still
            // naked before the trade.
            Assert.Contains("POC 14.12. naked", host.Zeichnen().Texte());
            // One trade at exactly 103.5 inside the running candle is enough to mark the POC as
            // touched.
            host.Handel(Z(1, 1).AddMinutes(5), 103.5m, 1, TradeDirection.Buy);
            Assert.DoesNotContain(host.Zeichnen().Texte(), s => s.StartsWith("POC 14.12."));
        }

        [Theory]
        [InlineData("", "Initial Balance läuft noch")]
        [InlineData("2:8", "Balance-Tag (bleibt in der IB)")]
        [InlineData("-2:12", "Neutraltag (IB nach beiden Seiten verlassen)")]
        [InlineData("5:11.5", "Normaltag")]
        [InlineData("-5:5", "Normale Variation nach unten")]
        [InlineData("8:20", "Trendtag nach oben")]
        public void Tagestypen_nach_der_IB(string danach, string typ)
        {
            // When danach is empty the trailing comma adds no candle, so only the two IB periods
            // exist.
            var z = Laden(new MarketProfile(), P(0, "0:5,5:10," + danach)).Zeichnen();
            Assert.Contains(typ, z.Texte());
        }

        [Theory]
        [InlineData(105.25, "über")]
        [InlineData(105, "in")]
        [InlineData(102, "in")]
        [InlineData(101.75, "unter")]
        public void Eroeffnung_gegen_ValueArea_des_Vortags(decimal o, string lage)
        {
            var k = P(0, "0:4,2:2,2:2").Append(K(Z(1, 0), o, o, o, o));
            Assert.Contains($"Eröffnung {lage} der Value Area des Vortags", Laden(new MarketProfile(), k).Zeichnen().Texte());
        }
    }
}
