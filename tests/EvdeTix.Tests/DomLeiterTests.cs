/*
 * Replays scripted book and trade events through the test host and checks what the DOM ladder
 * draws. Leiter loads one candle closing at 100 with five rows and feeds the events one second
 * apart. Zeilen condenses the draw log into one string per row for comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;
using EvdeTix.Chart;
using EvdeTix.DomLeiter;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class DomLeiterTests
    {
        /// <summary>Kerze mit Schluss 100, dann Ereignisse je 1 s: B/A Buch, K/V/Z Handel (Preis:Menge).</summary>
        private static List<string> Leiter(string ereignisse, params (string, string)[] einst)
        {
            var t = Tag.AddHours(14);
            var host = Laden(new DomLeiter(), new[] { K(t, 100, 100, 100, 100) }, einstellungen: einst.Append(("Zeilen", "5")).ToArray());
            foreach (var e in ereignisse.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Everything after the kind letter is "Preis:Menge", parsed with the invariant
                // culture, so "B99.75:10" gives f = [99.75, 10].
                var f = e[1..].Split(':').Select(x => decimal.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                t = t.AddSeconds(1);
                // B and A update the bid or ask side. Every other letter is a trade: K is a buy, V
                // a sell, and anything else, such as Z, a trade between.
                if (e[0] is 'B' or 'A') host.Buch(t, e[0] == 'B' ? MarketDataType.Bid : MarketDataType.Ask, f[0], f[1]);
                else host.Handel(t, f[0], f[1], e[0] == 'K' ? TradeDirection.Buy : e[0] == 'V' ? TradeDirection.Sell : TradeDirection.Between);
            }
            return host.Zeichnen();
        }

        /// <summary>Je Zeile (von oben) die Texte auf der Höhe ihres Preises, von links nach rechts: "Bid Preis Ask LTQ".</summary>
        private static string Zeilen(List<string> z)
        {
            var s = z.Where(l => l.StartsWith("DrawString")).Select(l => l.Split(' ', 5))
                .Select(f => (Farbe: f[1], X: int.Parse(f[2]), Y: int.Parse(f[3]), Text: f[4].Trim('"'))).ToList();
            // Each text in colour #FFC8C8D0 starts a row and is joined with all texts at its y,
            // from left to right. So "22 99.00" means 22 is drawn left of the price 99.00.
            return string.Join(" | ", s.Where(p => p.Farbe == "#FFC8C8D0")
                .Select(p => string.Join(" ", s.Where(q => q.Y == p.Y).OrderBy(q => q.X).Select(q => q.Text))));
        }

        [Fact]
        public void LeiterMitMengenUndLtq()
        {
            // With step 1 the bids at 99.75, 99.5 and 99 sum to 22 on the 99.00 row, and the ask
            // at 100.25 shows on 100.00. The buys at 100.5 and 100.75 add up to an LTQ of 5 on
            // that same row.
            var z = Leiter("B99.75:10 B99.5:5 B99:7 A100.25:4 A101:6 K100.5:3 K100.75:2", ("Stufe", "1"));
            Assert.Equal("102.00 | 101.00 6 | 100.00 4 5 | 22 99.00 | 98.00", Zeilen(z));
            Assert.Contains("FillRectangle #FF2461E1 903 326 68 20", z);
            Assert.Contains("FillRectangle #FF3AA548 1135 304 64 20", z);
            Assert.Equal(new[] { "Work", "Bids", "Price", "Asks", "LTQ" }, z.Texte().Take(5));
        }

        /// <summary>
        /// StufenJeSeite 1 keeps sizes only on the nearest level per side. Step 0.5 splits the bids
        /// into 15 at 99.50 and 7 at 99.00. Step 0 shows raw 0.25 ticks.
        /// </summary>
        [Theory]
        [InlineData("1", 10, "102.00 | 101.00 6 | 100.00 4 | 22 99.00 | 1 98.00")]
        [InlineData("1", 1, "102.00 | 101.00 | 100.00 4 | 22 99.00 | 98.00")]
        [InlineData("0.5", 10, "101.00 6 | 100.50 | 100.00 4 | 15 99.50 | 7 99.00")]
        [InlineData("0", 10, "100.50 | 100.25 4 | 100.00 | 10 99.75 | 5 99.50")]
        public void Preisstufen(string stufe, int jeSeite, string erwartet) =>
            Assert.Equal(erwartet, Zeilen(Leiter("B99.75:10 B99.5:5 B99:7 B98:1 A100.25:4 A101:6",
                ("Stufe", stufe), ("StufenJeSeite", jeSeite.ToString()))));

        [Theory]
        [InlineData("K100.5:3 V100.25:2", true, "100.00 5", "#FFC2202E")]
        [InlineData("K100.5:3 K101.5:2", true, "101.00 2", "#FF3AA548")]
        [InlineData("Z100.5:3", true, "100.00 3", "#FFFEFEFF")]
        [InlineData("V100.5:3", false, "100.00 3", "#FFFEFEFF")]
        public void LtqSummeUndFarbe(string handel, bool farbig, string zeile, string fuell)
        {
            // Trades on one level add up, but K101.5 lands on 101.00 alone and shows 2. A between
            // trade, or LtqFarbig false, gives the fill #FFFEFEFF, and that is the only case drawn
            // with black text.
            var z = Leiter(handel, ("Stufe", "1"), ("LtqFarbig", farbig.ToString()));
            Assert.Contains(zeile, Zeilen(z).Split(" | "));
            Assert.Contains(z, l => l.StartsWith($"FillRectangle {fuell} 1135 "));
            Assert.Equal(fuell == "#FFFEFEFF", z.Any(l => l.StartsWith("DrawString Black")));
        }
    }
}
