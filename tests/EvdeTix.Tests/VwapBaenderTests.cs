/*
 * Loads the VWAP bands study with small candle sets and reads its value series directly, plus a
 * private set of line ends through reflection. It checks VWAP, the volume-weighted deviation
 * bands, the ±1 area and the prior-period VWAP. It also checks period starts for session, week,
 * month and year, and the warning box shown when candles begin too late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ATAS.Indicators;
using EvdeTix.Vwap;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class VwapBaenderTests
    {
        // Reihen: 0 VWAP, 1 Fläche, 2/3 ±1, 4/5 ±2, 6/7 ±3, 8 Vorperiode
        private static decimal W(VwapBaender v, int reihe, int bar) => ((ValueDataSeries)v.DataSeries[reihe])[bar];

        /// <summary>
        /// Reads a non-public field of the VWAP series by reflection, expected to hold the bar
        /// indexes where the line is cut at a period change; renaming the field breaks these tests.
        /// </summary>
        private static SortedSet<int> Enden(VwapBaender v) => (SortedSet<int>)typeof(ValueDataSeries)
            .GetField("Linienenden", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v.DataSeries[0]);

        [Fact]
        public void Vwap_Baender_Flaeche_und_Vorperiode()
        {
            // Monday's levels 100×1 and 102×1 give VWAP 101 and variance 1, so the bands sit at
            // ±1, ±2 and ±3, while the single earlier 100 bar gives the prior VWAP.
            var host = Laden(new VwapBaender(), new[]
            {
                K(Tag.AddDays(-3), 100, 100, 100, 100, 2, 0, (100, 2)),                 // Fr der Vorwoche
                K(Tag.AddHours(1), 100, 102, 100, 101, 2, 0, (100, 1), (102, 1))         // Mo: neue Woche
            }, "ES", 0.25m, ("VorZeigen", "true"));
            Assert.Equal(new[] { "VWAP: 101", "Fläche ±1 SD: 102 / 100", "+1 SD: 102", "−1 SD: 100", "+2 SD: 103", "−2 SD: 99",
                "+3 SD: 104", "−3 SD: 98", "VWAP Vorperiode: 100" }, host.Reihen());
            // No warning box is drawn because the candles begin before the current period.
            Assert.Empty(host.Zeichnen());
        }

        /// <summary>
        /// A matching ISO week number in another year still counts as a new week, and an ISO week
        /// spanning the year change stays one period.
        /// </summary>
        [Theory]
        [InlineData(VwapZeitraum.Sitzung, "2026-12-14T01:00", "2026-12-14T23:00", false)]
        [InlineData(VwapZeitraum.Sitzung, "2026-12-14T23:00", "2026-12-15T00:00", true)]
        [InlineData(VwapZeitraum.Woche, "2026-12-13T23:00", "2026-12-14T00:00", true)]    // So → Mo
        [InlineData(VwapZeitraum.Woche, "2026-12-14T00:00", "2026-12-20T23:00", false)]
        [InlineData(VwapZeitraum.Woche, "2025-12-15T00:00", "2026-12-14T00:00", true)]    // beide ISO-Woche 51
        [InlineData(VwapZeitraum.Woche, "2026-12-31T12:00", "2027-01-01T12:00", false)]   // ISO-Woche 53 über Neujahr
        [InlineData(VwapZeitraum.Monat, "2026-12-31T12:00", "2027-01-01T12:00", true)]
        [InlineData(VwapZeitraum.Monat, "2025-12-20T00:00", "2026-12-20T00:00", true)]    // gleicher Monat, anderes Jahr
        [InlineData(VwapZeitraum.Monat, "2026-12-01T00:00", "2026-12-31T23:00", false)]
        [InlineData(VwapZeitraum.Jahr, "2026-12-31T12:00", "2027-01-01T12:00", true)]
        [InlineData(VwapZeitraum.Jahr, "2026-01-01T00:00", "2026-12-31T23:00", false)]
        public void Periodenbeginn(VwapZeitraum zeitraum, string a, string b, bool neu)
        {
            // Two bars at 100 and 110, volume 1 each: a new period gives VWAP 110, prior row 100
            // and a cut after bar 0. Otherwise the VWAP is the average 105, and the prior row
            // stays 0.
            var v = new VwapBaender();
            Laden(v, new[] { K(Zeit(a), 100, 100, 100, 100, 1, 0, (100, 1)), K(Zeit(b), 110, 110, 110, 110, 1, 0, (110, 1)) },
                "ES", 0.25m, ("Zeitraum", zeitraum.ToString()), ("VorZeigen", "true"));
            Assert.Equal(neu ? 110 : 105, W(v, 0, 1));
            Assert.Equal(neu ? 100 : 0, W(v, 8, 1));
            Assert.Equal(neu ? new[] { 0 } : new int[0], Enden(v));
        }

        /// <summary>
        /// Keeps the clock time and only marks it UTC, so period boundaries are not shifted by the
        /// local time zone.
        /// </summary>
        private static DateTime Zeit(string s) => DateTime.SpecifyKind(DateTime.Parse(s), DateTimeKind.Utc);

        [Fact]
        public void Baender_volumengewichtet_Band3_aus_Vorperiode_fortgeschrieben()
        {
            var v = new VwapBaender();
            // Bar 1 gives VWAP (3·100 + 104)/4 = 101 and SD √3, so +1 SD = 101 + √3 and −2 SD =
            // 101 − 2√3. Bar 2 adds 4 at 101 with zero deviation, giving variance 12/8 = 1.5.
            Laden(v, new[]
            {
                K(Tag.AddDays(-1), 100, 100, 100, 100, 1, 0, (100, 1)),
                K(Tag, 100, 104, 100, 101, 4, 0, (100, 3), (104, 1)),   // VWAP 101, Varianz (3·1 + 1·9)/4 = 3
                K(Tag.AddHours(1), 101, 101, 101, 101, 4)                 // ohne Stufen: typischer Preis 101 × 4
            }, "ES", 0.25m, ("Band3", "false"), ("VorZeigen", "true"));
            Assert.Equal(101, W(v, 0, 1));
            Assert.Equal(101 + Math.Sqrt(3), (double)W(v, 2, 1), 9);
            Assert.Equal(101 - 2 * Math.Sqrt(3), (double)W(v, 5, 1), 9);
            Assert.Equal(101 + Math.Sqrt(3), (double)((RangeDataSeries)v.DataSeries[1])[1].Upper, 9);
            Assert.Equal(101, W(v, 0, 2));
            Assert.Equal(101 + Math.Sqrt(1.5), (double)W(v, 2, 2), 9);   // (12 + 0)/8
            // With Band3 off, both ±3 rows stay 0 on every bar.
            Assert.Equal(new decimal[] { 0, 0, 0, 0 }, new[] { W(v, 6, 1), W(v, 7, 1), W(v, 6, 2), W(v, 7, 2) });
            // The prior period's VWAP 100 is carried to each bar of the new period.
            Assert.Equal(new decimal[] { 100, 100 }, new[] { W(v, 8, 1), W(v, 8, 2) });
            Assert.Equal(new[] { 0 }, Enden(v));
        }

        [Theory]
        [InlineData(VwapZeitraum.Woche, "2026-12-14T02:00", null)]                        // 2 h Toleranz
        [InlineData(VwapZeitraum.Woche, "2026-12-14T02:01", "VWAP Woche stimmt nicht: Kerzen erst ab 14.12., gebraucht ab 14.12.2026. Im Chart mehr Tage laden.")]
        [InlineData(VwapZeitraum.Monat, "2026-12-02T00:00", "VWAP Monat stimmt nicht: Kerzen erst ab 02.12., gebraucht ab 01.12.2026. Im Chart mehr Tage laden.")]
        [InlineData(VwapZeitraum.Jahr, "2026-01-01T01:00", null)]
        [InlineData(VwapZeitraum.Sitzung, "2026-12-16T12:00", null)]
        public void Warnkasten_wenn_Kerzen_nach_dem_Periodenbeginn_anfangen(VwapZeitraum zeitraum, string erste, string warnung)
        {
            // A first candle two hours after the period start passes, but one minute later it
            // warns; a month starting a day late warns, and a session never warns.
            var z = Laden(new VwapBaender(), new[] { K(Zeit(erste), 100, 101, 99, 100), K(Zeit("2026-12-16T15:00"), 100, 101, 99, 100) },
                "ES", 0.25m, ("Zeitraum", zeitraum.ToString())).Zeichnen();
            if (warnung == null) Assert.Empty(z);
            else
            {
                Assert.Equal(new[] { warnung }, z.Texte());
                // The warning box must be the first draw call, followed by its single text.
                Assert.StartsWith("FillRectangle #E63C1E00 8 8 ", z[0]);
            }
        }
    }
}
