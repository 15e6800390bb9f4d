using System;
using System.IO;
using System.Linq;
using System.Threading;
using ATAS.Indicators;
using EvdeTix.Chart;
using EvdeTix.Oi;
using EvdeTix.Server;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class OiBtcTests
    {
        /// <summary>Ersatz-Server mit binance_BTCUSDT.csv aus Minute (relativ zum Start) und Open Interest.</summary>
        internal static Server Daten(string zeilen)
        {
            var ordner = Directory.CreateTempSubdirectory("evdetix-binance").FullName;
            File.WriteAllText(Path.Combine(ordner, "binance_BTCUSDT.csv"), zeilen);
            return new Server(ordner, FreierPort());
        }

        static string Z(int min, int oi) => $"{min},100,100,100,100,1,100,1,{oi},0\n";

        /// <summary>Wartet (höchstens 15 s), bis das erste Laden fertig ist und der Teil neu zeichnen lässt.</summary>
        internal static Host Warten(Host h)
        {
            for (var ende = DateTime.UtcNow.AddSeconds(15); h.Neuzeichnungen == 0 && DateTime.UtcNow < ende;) Thread.Sleep(50);
            return h;
        }

        // OI ab Minute -25; die Kerze -30 liegt vor dem ersten Punkt, -5 ist die laufende Kerze (bis jetzt: Live-OI).
        const string Verlauf = "-25,1000;-20,1100;-15,1150;-10,1120;-5,1060;0,1100";

        static Host Chart(Server s, string instrument, string adresse = null) => Warten(Laden(new OiBtc(), new[]
        {
            K(s.Start.AddMinutes(-30), 10, 11, 9, 11), K(s.Start.AddMinutes(-25), 11, 12, 10, 12),
            K(s.Start.AddMinutes(-20), 12, 12, 10, 11), K(s.Start.AddMinutes(-15), 11, 13, 11, 13),
            K(s.Start.AddMinutes(-10), 13, 13, 11, 12), K(s.Start.AddMinutes(-5), 12, 12, 10, 11),
        }, instrument, 0.1m, ("AdresseBinance", adresse ?? s.Adresse)));

        static string Zeilen(string verlauf) =>
            string.Concat(verlauf.Split(';').Select(x => x.Split(',')).Select(x => Z(int.Parse(x[0]), int.Parse(x[1]))));

        [Fact]
        public void Histogramm_vier_Reihen_aus_Historie_und_Live_OI()
        {
            using var s = Daten(Zeilen(Verlauf));
            var ind = Chart(s, "BTCUSDT").Indikator;
            decimal[] Bar(int b) => ind.DataSeries.Take(4).Select(r => ((ValueDataSeries)r)[b]).ToArray();
            // vor dem ersten OI-Punkt leer, am ersten Punkt schon ein Wert
            Assert.Equal(new decimal[] { 0, 0, 0, 0 }, Bar(0));
            Assert.Equal(new decimal[] { 100, 0, 0, 0 }, Bar(1));   // OI+, grün: neue Käufer
            Assert.Equal(new decimal[] { 0, 50, 0, 0 }, Bar(2));    // OI+, rot: neue Verkäufer
            Assert.Equal(new decimal[] { 0, 0, -30, 0 }, Bar(3));   // OI−, grün: Shorts schließen
            Assert.Equal(new decimal[] { 0, 0, 0, -60 }, Bar(4));   // OI−, rot: Longs schließen
            Assert.Equal(new decimal[] { 0, 40, 0, 0 }, Bar(5));    // laufend: bis zum Live-OI
        }

        [Theory]
        [InlineData("BTCUSDT", true, "OI Binance 1 100 BTC · 1 h −12,0 % · 4 h +37,5 % · 24 h +10,0 % · |Diese Kerze: +40 BTC · neue Verkäufer")]
        [InlineData("ES", true, "EvdeTix OI: nur für Bitcoin (Binance BTCUSDT)")]
        [InlineData("BTCUSDT", false, "lade 30 Tage von Binance …|Diese Kerze: +0 BTC · noch keine Daten|Binance nicht erreichbar: HttpRequestException")]
        public void Kasten_OI_Aenderungen_Hinweis_und_Fehler(string instrument, bool erreichbar, string erwartet)
        {
            using var s = Daten(Zeilen("-1440,1000;-240,800;-60,1250;" + Verlauf));
            var h = Chart(s, instrument, erreichbar ? null : "http://127.0.0.1:" + FreierPort());
            var texte = h.Zeichnen().Texte().Select(t => t.Replace('\u00a0', ' ')).ToList();
            Assert.Equal(erwartet.Split('|').Length, texte.Count);
            foreach (var (e, t) in erwartet.Split('|').Zip(texte)) Assert.StartsWith(e, t);
        }

        [Fact]
        public void Historie_in_Happen_zu_500_Punkten()
        {
            // 30 Tage dichte OI-Punkte, je 5 Minuten +1: jede grüne Kerze zeigt genau +1, wenn keine Anfrage Punkte verliert.
            const int n = 8636;
            using var s = Daten(string.Concat(Enumerable.Range(0, n + 1).Select(i => Z(5 * (i - n), 1000 + i))));
            var h = Warten(Laden(new OiBtc(), Enumerable.Range(0, n).Select(i => K(s.Start.AddMinutes(5 * (i - n)), 10, 11, 10, 11)),
                "BTCUSDT", 0.1m, ("AdresseBinance", s.Adresse)));
            var kaeufer = (ValueDataSeries)h.Indikator.DataSeries[0];
            Assert.All(Enumerable.Range(0, n), b => Assert.Equal(1m, kaeufer[b]));
        }
    }
}
