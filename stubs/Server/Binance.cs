// Ersatz für die Binance-Futures-Anfragen der Teile 002, 005 und 010: Open-Interest-Historie, aktuelles Open
// Interest, Funding (premiumIndex) und 5-Minuten-Kerzen. Daten: binance_<SYMBOL>.csv im Datenordner, eine Zeile je
// 5 Minuten: Zeit,Open,High,Low,Close,Volumen,Quote-Volumen,Taker-Kauf-Volumen,Open Interest,Funding.
// Die Zeit ist die Eröffnung der Kerze; das Open Interest gilt zu diesem Zeitpunkt. Es werden nur Zeilen bis jetzt geliefert.
// Ein leeres Open-Interest-Feld ist eine Lücke der OI-Historie (wie beim echten Dienst); die Kerze gibt es trotzdem.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace EvdeTix.Server
{
    public static class Binance
    {
        private sealed record Zeile(long Zeit, string[] F);

        public static Antwort Antworten(string pfad, NameValueCollection p, Server s)
        {
            if (pfad != "/futures/data/openInterestHist" && !pfad.StartsWith("/fapi/v1/")) return null;
            var roh = s.Zeilen($"binance_{p["symbol"]}.csv");
            if (string.IsNullOrEmpty(p["symbol"]) || roh == null) return Server.Fehler(400, "Invalid symbol.");
            var jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var zeilen = roh.Select(f => new Zeile(new DateTimeOffset(s.Zeit(f[0])).ToUnixTimeMilliseconds(), f))
                .Where(z => z.Zeit <= jetzt).OrderBy(z => z.Zeit).ToList();
            if (zeilen.Count == 0) return Server.Fehler(400, "Keine Daten.");
            var letzte = zeilen[^1];
            switch (pfad)
            {
                case "/futures/data/openInterestHist":
                    if (p["period"] != "5m") return Server.Fehler(400, "Invalid period.");
                    var oi = Auswahl(zeilen.Where(z => z.F[8].Length > 0).ToList(), p, 30, 500);
                    return oi == null ? Server.Fehler(400, "Invalid limit.") : Server.Json(oi.Select(z => new
                    {
                        symbol = p["symbol"],
                        sumOpenInterest = z.F[8],
                        sumOpenInterestValue = (Zahl(z.F[8]) * Zahl(z.F[4])).ToString(CultureInfo.InvariantCulture),
                        timestamp = z.Zeit
                    }));
                case "/fapi/v1/openInterest":
                    var mitOi = zeilen.Last(z => z.F[8].Length > 0);
                    return Server.Json(new { openInterest = mitOi.F[8], symbol = p["symbol"], time = mitOi.Zeit });
                case "/fapi/v1/premiumIndex":
                    return Server.Json(new { symbol = p["symbol"], markPrice = letzte.F[4], lastFundingRate = letzte.F[9], time = letzte.Zeit });
                case "/fapi/v1/klines":
                    if (p["interval"] != "5m") return Server.Fehler(400, "Invalid interval.");
                    var kerzen = Auswahl(zeilen, p, 500, 1500);
                    return kerzen == null ? Server.Fehler(400, "Invalid limit.") : Server.Json(kerzen.Select(z => new object[]
                    {
                        z.Zeit, z.F[1], z.F[2], z.F[3], z.F[4], z.F[5], z.Zeit + 299_999, z.F[6], 0, z.F[7],
                        (Zahl(z.F[7]) * Zahl(z.F[6]) / Math.Max(Zahl(z.F[5]), 1e-12)).ToString(CultureInfo.InvariantCulture), "0"
                    }));
                default:
                    return Server.Fehler(404, "unbekannter Pfad");
            }
        }

        /// <summary>
        /// Zeilen im Zeitraum startTime..endTime, höchstens limit: ab startTime die ersten, sonst die neuesten.
        /// null bei einem limit über dem Höchstwert.
        /// </summary>
        private static List<Zeile> Auswahl(List<Zeile> zeilen, NameValueCollection p, int standard, int hoechstens)
        {
            var limit = p["limit"] != null ? int.Parse(p["limit"], CultureInfo.InvariantCulture) : standard;
            if (limit < 1 || limit > hoechstens) return null;
            long von = p["startTime"] != null ? long.Parse(p["startTime"]) : long.MinValue;
            long bis = p["endTime"] != null ? long.Parse(p["endTime"]) : long.MaxValue;
            var im = zeilen.Where(z => z.Zeit >= von && z.Zeit <= bis).ToList();
            return p["startTime"] != null ? im.Take(limit).ToList() : im.Skip(Math.Max(0, im.Count - limit)).ToList();
        }

        private static double Zahl(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }
}
