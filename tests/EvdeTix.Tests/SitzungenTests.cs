using System;
using System.Linq;
using EvdeTix.Sitzungen;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class SitzungenTests
    {
        private const string London = "FillRectangle #195A96FF", NewYork = "FillRectangle #19FFAA3C";

        [Fact]
        public void London_und_New_York_hinterlegt_mit_Namen()
        {
            // Mo 14.12.2026, 48 Halbstunden-Kerzen (25 px): London 08:00-16:30 UTC, New York 14:30-21:00 UTC
            var z = Laden(new Sitzungen(), Enumerable.Range(0, 48).Select(i => K(Tag.AddMinutes(30 * i), 100, 101, 99, 100))).Zeichnen();
            Assert.Equal(new[]
            {
                London + " 399 0 426 600", "DrawString #D25A96FF 403 570 \"London\"",
                NewYork + " 724 0 326 600", "DrawString #D2FFAA3C 728 584 \"New York\""
            }, z);
        }

        [Theory]
        [InlineData("2026-12-14T07:59", false, false)]
        [InlineData("2026-12-14T08:00", true, false)]
        [InlineData("2026-12-14T16:30", false, true)]     // Ende ausschließlich
        [InlineData("2026-12-14T14:29", true, false)]
        [InlineData("2026-12-14T14:30", true, true)]       // Winter: New York 09:30 = 14:30 UTC
        [InlineData("2026-12-14T21:00", false, false)]
        [InlineData("2026-03-06T13:30", true, false)]      // Fr vor der US-Umstellung am 8.3.
        [InlineData("2026-03-10T13:30", true, true)]       // New York schon Sommerzeit, London noch nicht
        [InlineData("2026-03-10T07:30", false, false)]
        [InlineData("2026-03-30T07:00", true, false)]      // London seit 29.3. Sommerzeit
        [InlineData("2026-10-26T07:30", false, false)]     // London seit 25.10. wieder Winterzeit
        [InlineData("2026-10-27T13:30", true, true)]       // New York bis 1.11. Sommerzeit
        [InlineData("2026-11-03T13:30", true, false)]
        [InlineData("2026-12-19T10:00", false, false)]     // Samstag
        [InlineData("2026-12-19T02:00", false, true, "23:59")]   // UTC Samstag, in New York Fr 21:00
        [InlineData("2026-12-21T03:00", false, false, "23:59")]  // UTC Montag, in New York So 22:00
        public void Stunden_Wochenende_und_Sommerzeit(string utc, bool london, bool newYork, string newYorkBis = "16:00")
        {
            var t = DateTime.SpecifyKind(DateTime.Parse(utc), DateTimeKind.Utc);
            var z = Laden(new Sitzungen(), new[] { K(t, 100, 101, 99, 100) }, "ES", 0.25m, ("NewYorkBis", newYorkBis)).Zeichnen();
            Assert.Equal(london, z.Any(x => x.StartsWith(London)));
            Assert.Equal(newYork, z.Any(x => x.StartsWith(NewYork)));
        }
    }
}
