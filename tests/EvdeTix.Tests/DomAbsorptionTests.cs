/*
 * Checks the DomAbsorption indicator through the stub chart host. Each test loads one day candle,
 * plays book changes and trades written as short text codes, draws once, and compares the recorded
 * drawing lines, drawn texts or alerts with fixed expectations. Spiel is the shared driver. Stufen
 * parses the "price:volume" pairs used both for candle levels and for single events. The cases
 * cover the book bars and share line, the VAH/VAL lines and their calculation, absorption and
 * iceberg thresholds, and the zone around VAH/VAL.
 */
using System;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;
using EvdeTix.Chart;
using EvdeTix.DomAbsorption;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class DomAbsorptionTests
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Splits space-separated "price:volume" tokens using the invariant culture, so "100.75:20"
        /// becomes (100.75, 20). Null or an empty string gives an empty array.
        /// </summary>
        private static (decimal, decimal)[] Stufen(string s) => (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split(':')).Select(x => (decimal.Parse(x[0], Inv), decimal.Parse(x[1], Inv))).ToArray();

        /// <summary>Eine Kerze (VAH 102, VAL 101), dann Ereignisse je 1 s: B/A Buch, K/V/Z Handel, +N springt N s vor.</summary>
        private static Host Spiel(string ereignisse, params (string, string)[] einst)
        {
            // The levels sum to 6500. The expected coordinates fit a 100..103 price range on the
            // 600 px area, so one point is 200 px (102 at y 200, 101 at 400) and one 0.25 row is
            // 50 px.
            var t = Tag.AddHours(14);
            var host = Laden(new DomAbsorption(), new[] { K(t, 101, 103, 100, 101, 6500, 0, Stufen("100:1000 101:3000 102:2000 103:500")) },
                einstellungen: einst);
            foreach (var e in ereignisse.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Every event moves the clock one second ahead first. "+N" only moves it N
                // seconds. With one loaded candle the host keeps one-minute bars, so a trade after
                // "+70" opens a second bar.
                t = t.AddSeconds(e[0] == '+' ? int.Parse(e[1..]) : 1);
                if (e[0] == '+') continue;
                var (p, m) = Stufen(e[1..])[0];
                // A book event replaces that level's amount, and 0 removes the level. 'K' is a
                // buy, 'V' a sell, and any other letter, such as 'Z', is a trade with direction
                // Between.
                if (e[0] is 'B' or 'A') host.Buch(t, e[0] == 'B' ? MarketDataType.Bid : MarketDataType.Ask, p, m);
                else host.Handel(t, p, m, e[0] == 'K' ? TradeDirection.Buy : e[0] == 'V' ? TradeDirection.Sell : TradeDirection.Between);
            }
            return host;
        }

        [Fact]
        public void OrderbuchBalkenBeschriftungenKasten()
        {
            var z = Spiel("B101:80 B100.75:20 B100.5:60 A101.25:40 A101.5:100").Zeichnen();
            // The 80 bid at 101 is 128 px wide and the 20 bid at 100.75 is 32 px wide: 1.6 px per
            // lot, right-aligned at x 1200. Both are 49 px high and centred on the price's y (101
            // gives 400).
            Assert.Contains("FillRectangle #E600D26E 1072 375 128 49", z);
            Assert.Contains("FillRectangle #6E00A05A 1168 425 32 49", z);
            var texte = z.Texte();
            Assert.Equal(new[] { "100", "80", "60" }, texte.Where(t => char.IsDigit(t[0]) && !t.Contains('%')));
            Assert.Contains("Bid 160", texte);
            Assert.Contains("Ask 140", texte);
            // 53 % is 160 bid lots out of 300 in the book (rounded from 160/300 = 53.3 %).
            Assert.Contains("DrawString LightGray 466 33 \"53 % Käufer im Buch (10 Stufen)\"", z);
        }

        [Theory]
        [InlineData("", 1, 1, "#FF00DC78", "67 % Käufer im Buch (1 Stufen)", "100 80")]
        [InlineData("A102:72", 10, 4, "#FFFF5555", "43 % Käufer im Buch (10 Stufen)", "72 100 80 60")]
        public void BuchkastenAnteilUndBeschriftungen(string mehr, int stufen, int beschriftungen, string farbe, string zeile, string zahlen)
        {
            var z = Spiel("B101:80 B100.75:20 B100.5:60 A101.25:40 A101.5:100 " + mehr,
                ("Stufen", stufen.ToString()), ("Beschriftungen", beschriftungen.ToString())).Zeichnen();
            Assert.Contains(z, l => l.StartsWith("DrawString " + farbe) && l.EndsWith($"\"{zeile}\""));
            Assert.Equal(zahlen, string.Join(" ", z.Texte().Where(t => char.IsDigit(t[0]) && !t.Contains('%'))));
        }

        [Fact]
        public void ValueAreaLinien()
        {
            var z = Spiel("").Zeichnen();
            // The lines lie at y 200 and 400, with their texts 14 px above. No book event was
            // played, so the no-DOM notice is expected.
            Assert.Contains("DrawLine #C8FFAA00/1/Dash 0 200 1200 200", z);
            Assert.Contains("DrawString #FFFFAA00 4 186 \"VAH 102.00\"", z);
            Assert.Contains("DrawLine #C8FFAA00/1/Dash 0 400 1200 400", z);
            Assert.Contains("DrawString #FFFFAA00 4 386 \"VAL 101.00\"", z);
            Assert.Contains("Kein Orderbuch (DOM) für dieses Instrument", z.Texte());
        }

        [Fact]
        public void AbsorptionKastenUndAlarm()
        {
            var host = Spiel("B101:50 V101:100 V101:100", ("Alarm", "true"));
            var z = host.Zeichnen();
            Assert.Contains("FillRectangle #DC141414 890 391 140 18", z);
            Assert.Contains("DrawString #FF00E678 895 393 \"ABS Kauf 200 · VA\"", z);
            // The second drawing checks that drawing again does not repeat the single alert.
            host.Zeichnen();
            Assert.Equal(new[] { "ES: ABS Kauf 200 bei 101.00 (Value Area)" }, host.Alarme());
        }

        [Fact]
        public void IcebergRauteKastenUndBuch()
        {
            var z = Spiel("B100:20 V100:60", ("IcebergAmBuch", "true")).Zeichnen();
            // A diamond with 7 px radius centred at (600, 600): price 100 is at y 600, and x 600
            // is the middle of the only bar.
            Assert.Contains("FillPolygon #FF00E6E6 600 593 607 600 600 607 593 600", z);
            Assert.Contains("DrawString #FF00E6E6 610 592 \"ICE 60\"", z);
            Assert.Contains("ICE Kauf 100.00 (60)", z.Texte());
            Assert.Contains("ICE Kauf 60 (sichtbar 20)", z.Texte());
        }

        [Theory]
        [InlineData("B101:50 V101:100 V101:100", "ABS Kauf 200 · VA")]
        [InlineData("B101:50 V101:100 V101:50", null)]
        [InlineData("B100:50 B101:50 V101:100 V101:100 B101:0", null)]
        [InlineData("B101:50 V101:100 V101:100 V100.75:1", null)]
        [InlineData("B101:50 V101:100 +70 V101:100", null)]
        [InlineData("A102:50 K102:100 K102:100", "ABS Verkauf 200 · VA")]
        [InlineData("A102:50 K102:100 K102:100 K102.25:1", null)]
        public void AbsorptionSchwellen(string ereignisse, string erwartet)
        {
            var abs = Spiel(ereignisse).Zeichnen().Texte().Where(t => t.StartsWith("ABS"));
            Assert.Equal(erwartet == null ? Array.Empty<string>() : new[] { erwartet }, abs);
        }

        [Theory]
        [InlineData("B100:20 V100:60", "ICE Kauf 100.00 (60)")]
        [InlineData("B100:10 V100:40", "ICE Kauf: noch keiner")]
        [InlineData("B100:40 V100:60", "ICE Kauf: noch keiner")]
        [InlineData("B100:20 V100:30 B100:40 V100:30", "ICE Kauf: noch keiner")]
        [InlineData("B100:20 V100:40 B100:0 B100:20 V100:40", "ICE Kauf: noch keiner")]
        [InlineData("B100:20 K100:60", "ICE Kauf: noch keiner")]
        [InlineData("A102:20 K102:60", "ICE Verkauf 102.00 (60)")]
        public void IcebergSchwellen(string ereignisse, string erwartet) =>
            Assert.Contains(erwartet, Spiel(ereignisse).Zeichnen().Texte());

        [Theory]
        [InlineData("100.25", 3, true, "ABS Kauf 200 · VA")]
        [InlineData("100", 3, true, null)]
        [InlineData("100", 4, true, "ABS Kauf 200 · VA")]
        [InlineData("100", 3, false, "ABS Kauf 200")]
        [InlineData("102.75", 3, true, "ABS Kauf 200 · VA")]
        public void ZoneUmVahVal(string preis, int zone, bool nurVa, string erwartet)
        {
            var host = Spiel($"B{preis}:50 V{preis}:100 V{preis}:100",
                ("Zone", zone.ToString()), ("NurValueArea", nurVa.ToString()), ("Alarm", "true"));
            Assert.Equal(erwartet == null ? Array.Empty<string>() : new[] { erwartet },
                host.Zeichnen().Texte().Where(t => t.StartsWith("ABS")));
            // An alert is expected only for labels tagged VA. With NurValueArea off the label has
            // no tag, and no alert comes even though Alarm is on.
            Assert.Equal(erwartet?.EndsWith("VA") == true ? 1 : 0, host.Alarme().Count);
        }

        [Theory]
        [InlineData(null, "100:10 101:30 102:10", 70, null, "VAH 102.00|VAL 101.00")]
        [InlineData(null, "100:10 101:30 102:20 103:5", 100, null, "VAH 103.00|VAL 100.00")]
        [InlineData("90:1000", "100:10 101:30 102:20 103:5", 70, null, "VAH 102.00|VAL 101.00")]
        [InlineData(null, "100:10 101:30 102:20 103:5", 70, "100", "VAH 101.00|VAL 100.00")]
        public void ValueAreaBerechnung(string vortag, string heute, int prozent, string handel, string erwartet)
        {
            var t = Tag.AddHours(14);
            var kerzen = new[] { K(t.AddDays(-1), 90, 90, 90, 90, 1000, 0, Stufen(vortag)), K(t, 101, 103, 100, 101, 100, 0, Stufen(heute)) };
            // Without the previous-day candle only one candle loads, so the host keeps one-minute
            // bars. Loaded together, the two candles would set a one-day bar length.
            var host = Laden(new DomAbsorption(), vortag == null ? kerzen[1..] : kerzen, einstellungen: ("ValueAreaProzent", prozent.ToString()));
            if (handel != null) host.Handel(t.AddSeconds(70), decimal.Parse(handel, Inv), 100, TradeDirection.Sell);
            Assert.Equal(erwartet, string.Join("|", host.Zeichnen().Texte().Where(x => x.StartsWith("VA"))));
        }
    }
}
