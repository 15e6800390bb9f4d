// Liest die Kerzen- und Ereignisdateien des Beispiels. Zeiten in UTC (z. B. 2026-12-14T14:30:00Z) oder als
// negative Zahl: Minuten relativ zum Start, damit eine Beispieldatei an jedem Tag passt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EvdeTix.Chart
{
    public static class Dateien
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static DateTime Zeit(string text, DateTime start) =>
            text.StartsWith('-') || text == "0"
                ? start.AddMinutes(double.Parse(text, Inv))
                : DateTime.Parse(text, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        private static IEnumerable<string[]> Zeilen(string datei) =>
            File.ReadLines(datei).Select(z => z.Trim())
                .Where(z => z.Length > 0 && !z.StartsWith('#') && !char.IsLetter(z[0]))
                .Select(z => z.Split(',').Select(f => f.Trim()).ToArray());

        /// <summary>Zeit, Open, High, Low, Close, Volumen, Delta und wahlweise Preisstufen als Preis:Volumen, mit Leerzeichen getrennt.</summary>
        public static List<Kerze> Kerzen(string datei, DateTime start) =>
            Zeilen(datei).Select(f => new Kerze(Zeit(f[0], start), decimal.Parse(f[1], Inv), decimal.Parse(f[2], Inv),
                decimal.Parse(f[3], Inv), decimal.Parse(f[4], Inv), decimal.Parse(f[5], Inv), decimal.Parse(f[6], Inv),
                f.Length > 7 && f[7].Length > 0
                    ? f[7].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Split(':')).Select(s => (decimal.Parse(s[0], Inv), decimal.Parse(s[1], Inv))).ToList()
                    : null)).ToList();

        /// <summary>Zeit, Art (Kauf, Verkauf, Bid, Ask), Preis, Menge.</summary>
        public static List<Ereignis> Ereignisse(string datei, DateTime start) =>
            Zeilen(datei).Select(f => new Ereignis(Zeit(f[0], start), f[1], decimal.Parse(f[2], Inv), decimal.Parse(f[3], Inv))).ToList();
    }
}
