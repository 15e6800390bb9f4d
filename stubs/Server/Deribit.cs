// Ersatz für die Deribit-Anfragen der Teile 005 und 011: Übersicht aller Optionen einer Währung
// (get_book_summary_by_currency) und der Volatilitätsindex DVOL (get_volatility_index_data).
// Daten im Datenordner:
//   deribit_<WÄHRUNG>_optionen.csv: Verfall,Strike,C/P,Mark-IV (Prozent),Open Interest,Underlying. Der Verfall ist ein
//     Datum (2026-12-27) oder die Zahl der Tage ab dem Start des Servers; eine Option verfällt um 08:00 UTC und wird
//     danach nicht mehr gelistet.
//   deribit_<WÄHRUNG>_dvol.csv: eine Zeile je Stunde: Zeit,Open,High,Low,Close. Zeiten wie in der Binance-Datei; es
//     werden nur Zeilen bis jetzt geliefert.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace EvdeTix.Server
{
    public static class Deribit
    {
        private const string Pfad = "/api/v2/public/";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] Monate =
            { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        public static Antwort Antworten(string pfad, NameValueCollection p, Server s)
        {
            if (pfad != Pfad + "get_book_summary_by_currency" && pfad != Pfad + "get_volatility_index_data") return null;
            var waehrung = p["currency"];
            var jetzt = DateTime.UtcNow;
            if (pfad.EndsWith("get_book_summary_by_currency"))
            {
                var roh = string.IsNullOrEmpty(waehrung) ? null : s.Zeilen($"deribit_{waehrung}_optionen.csv");
                if (roh == null || (p["kind"] != null && p["kind"] != "option")) return Server.Fehler(400, "Invalid params");
                var liste = roh.Select(f => (Verfall: Verfall(f[0], s), F: f)).Where(o => o.Verfall > jetzt)
                    .OrderBy(o => o.Verfall).Select(o => new
                    {
                        instrument_name = $"{waehrung}-{o.Verfall.Day}{Monate[o.Verfall.Month - 1]}{o.Verfall:yy}-" +
                                          $"{decimal.Parse(o.F[1], Inv).ToString("0.########", Inv)}-{o.F[2].ToUpperInvariant()}",
                        base_currency = waehrung,
                        mark_iv = Zahl(o.F[3]),
                        open_interest = Zahl(o.F[4]),
                        underlying_price = Zahl(o.F[5]),
                        creation_timestamp = new DateTimeOffset(jetzt).ToUnixTimeMilliseconds()
                    });
                return Server.Json(new { jsonrpc = "2.0", result = liste });
            }
            var dvol = string.IsNullOrEmpty(waehrung) ? null : s.Zeilen($"deribit_{waehrung}_dvol.csv");
            if (dvol == null || p["resolution"] != "3600" || p["start_timestamp"] == null || p["end_timestamp"] == null)
                return Server.Fehler(400, "Invalid params");
            long von = long.Parse(p["start_timestamp"], Inv), bis = long.Parse(p["end_timestamp"], Inv);
            long grenze = new DateTimeOffset(jetzt).ToUnixTimeMilliseconds();
            var zeilen = dvol.Select(f => (Zeit: new DateTimeOffset(s.Zeit(f[0])).ToUnixTimeMilliseconds(), F: f))
                .Where(z => z.Zeit >= von && z.Zeit <= bis && z.Zeit <= grenze).OrderBy(z => z.Zeit).ToList();
            // Wie Deribit: höchstens 1000 Punkte, die neuesten; continuation ist dann der Beginn für die nächste Seite zurück.
            var seite = zeilen.Skip(Math.Max(0, zeilen.Count - 1000)).ToList();
            return Server.Json(new
            {
                jsonrpc = "2.0",
                result = new
                {
                    data = seite.Select(z => new object[] { z.Zeit, Zahl(z.F[1]), Zahl(z.F[2]), Zahl(z.F[3]), Zahl(z.F[4]) }),
                    continuation = zeilen.Count > seite.Count ? seite[0].Zeit : (long?)null
                }
            });
        }

        /// <summary>Verfall um 08:00 UTC: aus einem Datum oder aus Tagen ab dem Start des Servers.</summary>
        private static DateTime Verfall(string text, Server s) => s.Tag(text).AddHours(8);

        private static double Zahl(string s) => double.Parse(s, Inv);
    }
}
