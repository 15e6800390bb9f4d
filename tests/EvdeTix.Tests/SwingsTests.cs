using System.Collections.Generic;
using System.Linq;
using EvdeTix.Chart;
using EvdeTix.Swings;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class SwingsTests
    {
        // Zickzack über die Wendepunkte, 2 Punkte je 1-Minuten-Kerze mit Docht nur in Laufrichtung,
        // Volumen 100 und Delta ±10 je Kerze; eine Kerze am Ende, weil die letzte nie bestätigt.
        private static List<Kerze> Zickzack(params decimal[] wende)
        {
            var l = new List<Kerze>();
            var p = wende[0];
            foreach (var ziel in wende.Skip(1))
                while (p != ziel)
                {
                    var c = p + (ziel > p ? 2 : -2);
                    l.Add(c > p ? K(Tag.AddMinutes(l.Count), p, c + .25m, p, c, 100, 10) : K(Tag.AddMinutes(l.Count), p, p, c - .25m, c, 100, -10));
                    p = c;
                }
            l.Add(K(Tag.AddMinutes(l.Count), p, p, p, p));
            return l;
        }

        private static List<string> Marken(IEnumerable<string> z) => z.Texte().Where(t => !t.StartsWith("Vol")).ToList();

        [Fact]
        public void Swings_mit_Marken_Volumen_und_Bruechen()
        {
            var z = Laden(new Swings(), Zickzack(5000, 5012, 5004, 5016, 5008, 5014, 5002, 5018, 5010)).Zeichnen();
            Assert.Equal(new[] { "Hoch", "Tief", "HH", "HL", "LH", "LL · Bruch", "HH · Bruch" }, Marken(z));
            // Hoch: Kerzen 0..5, Tief: die vier Kerzen danach
            Assert.Equal(new[] { "Vol 600  Δ +60", "Vol 400  Δ −40" }, z.Texte().Where(t => t.StartsWith("Vol")).Take(2));
            Assert.Equal(6, z.Count(x => x.StartsWith("DrawLine #C8C8C8C8/2/Solid")));
            Assert.Single(z, x => x.StartsWith("DrawLine #C8C8C8C8/1/Dash"));
            Assert.Equal(2, z.Count(x => x.StartsWith("DrawLine #DCFFC800/2/Dash")));
        }

        // Umkehr = max(MinTicks × Tick, ATR × Faktor): ATR hier (13·1 + Sturz)/14
        [Theory]
        [InlineData(5, 2, 20, true)]      // Boden 5 genau erreicht
        [InlineData(4.75, 2, 20, false)]  // unter dem Boden
        [InlineData(5, 4, 20, false)]     // ATR 1.29 × 4 = 5.14 über dem Boden
        [InlineData(3, 2, 0, true)]       // ohne Boden: ATR 1.14 × 2 = 2.29
        public void Umkehr_nach_Tickboden_oder_ATR(decimal sturz, decimal faktor, int minTicks, bool swing)
        {
            var k = Enumerable.Range(0, 6).Select(i => K(Tag.AddMinutes(i), 100 + i, 101 + i, 100 + i, 101 + i)).ToList();
            k.Add(K(Tag.AddMinutes(6), 105.75m, 105.75m, 106 - sturz, 106 - sturz));
            k.Add(K(Tag.AddMinutes(7), 103, 103, 103, 103));
            var z = Laden(new Swings(), k, "ES", 0.25m, ("AtrFaktor", faktor.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("MinTicks", minTicks.ToString())).Zeichnen();
            Assert.Equal(swing, z.Texte().Contains("Hoch"));
        }

        [Fact]
        public void Gleichstand_schiebt_Extrem_und_Swing_sitzt_an_der_Extremkerze()
        {
            var z = Laden(new Swings(), new[]
            {
                K(Tag, 100, 101, 100, 101), K(Tag.AddMinutes(1), 101, 103, 101, 103),
                K(Tag.AddMinutes(2), 103, 104, 102, 103), K(Tag.AddMinutes(3), 103, 104, 102, 102),   // Hoch 104 zweimal
                K(Tag.AddMinutes(4), 102, 102, 98, 98), K(Tag.AddMinutes(5), 98, 99, 97, 97),          // bestätigt das Hoch
                K(Tag.AddMinutes(6), 97, 98, 97, 98), K(Tag.AddMinutes(7), 98, 103, 98, 103),          // Tief 97 zweimal, bestätigt
                K(Tag.AddMinutes(8), 103, 103, 102, 102), K(Tag.AddMinutes(9), 102, 102, 102, 102)
            }).Zeichnen();
            // 120 px je Kerze: Hoch an Kerze 3, Tief an Kerze 6 (nicht an den bestätigenden 4 und 7)
            Assert.Contains("DrawLine #C8C8C8C8/2/Solid 360 0 720 600", z);
        }

        [Theory]
        // HH nach HH und LL nach LL (oder nach dem ersten Punkt) sind kein Bruch
        [InlineData("Hoch Tief HH LL HH LL LH", true, 100, 110, 104, 114, 100, 118, 96, 110, 104)]
        // nur LH→HH und HL→LL; BruchZeigen aus blendet sie aus
        [InlineData("Hoch Tief HH HL LH LL HH", false, 5000, 5012, 5004, 5016, 5008, 5014, 5002, 5018, 5010)]
        public void Strukturbruch_nur_von_LH_zu_HH_und_HL_zu_LL(string marken, bool bruch, params int[] wende)
        {
            var z = Laden(new Swings(), Zickzack(wende.Select(w => (decimal)w).ToArray()), "ES", 0.25m,
                ("VolumenZeigen", "false"), ("BruchZeigen", bruch.ToString())).Zeichnen();
            Assert.Equal(marken.Split(' '), Marken(z));
            Assert.DoesNotContain(z, x => x.StartsWith("DrawLine #DCFFC800"));
        }
    }
}
