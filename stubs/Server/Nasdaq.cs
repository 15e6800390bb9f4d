// Ersatz für die Nasdaq-Optionsketten, die Teil 006 liest: GET /api/quote/{SYMBOL}/option-chain mit assetclass
// (stocks, etf, index), limit, fromdate, todate (yyyy-MM-dd) und excode, callput, money, type; dieser Server führt
// nur die vollen Ketten (callput=callput, money=all, type=all), andere Werte bekommen einen Fehlerstatus.
// Daten: nasdaq_<SYMBOL>.csv im Datenordner, eine Zeile je Verfall und Strike:
// Verfall,Strike,Call-Bid,Call-Ask,Call-OI,Put-Bid,Put-Ask,Put-OI. Der Verfall ist ein Datum (2026-12-18) oder
// eine Zahl Tage ab dem Start des Servers. Geliefert werden die nicht abgelaufenen Verfälle zwischen fromdate und
// todate, nach Verfall und Strike, je Verfall eine Kopfzeile (expirygroup) wie beim echten Dienst.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace EvdeTix.Server
{
    public static class Nasdaq
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Antwort Antworten(string pfad, NameValueCollection p, Server s)
        {
            var teile = pfad.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length != 4 || teile[0] != "api" || teile[1] != "quote" || teile[3] != "option-chain") return null;
            var symbol = teile[2].ToUpperInvariant();
            var bereich = p["assetclass"]?.ToLowerInvariant() switch
            {
                "etf" => "funds-and-etfs", "index" => "index", "stocks" => "stocks", _ => null
            };
            if (bereich == null) return Server.Fehler(400, "Invalid assetclass.");
            if ((p["callput"] ?? "callput") != "callput" || (p["money"] ?? "all") != "all" || (p["type"] ?? "all") != "all")
                return Server.Fehler(400, "Nur volle Ketten (callput=callput, money=all, type=all).");
            var roh = s.Zeilen($"nasdaq_{symbol}.csv");
            if (roh == null) return Server.Fehler(400, "Symbol not exists.");
            var limit = p["limit"] != null ? int.Parse(p["limit"], Inv) : int.MaxValue;
            if (limit < 1) return Server.Fehler(400, "Invalid limit.");
            var von = p["fromdate"] != null ? Datum(p["fromdate"]) : DateTime.MinValue;
            var bis = p["todate"] != null ? Datum(p["todate"]) : DateTime.MaxValue;
            var heute = DateTime.UtcNow.Date;

            var liste = roh
                .Select(f => (verfall: s.Tag(f[0]), strike: decimal.Parse(f[1], Inv), f))
                .Where(z => z.verfall >= heute && z.verfall >= von && z.verfall <= bis)
                .OrderBy(z => z.verfall).ThenBy(z => z.strike).Take(limit).ToList();
            var zeilen = new List<object>();
            foreach (var g in liste.GroupBy(z => z.verfall))
            {
                zeilen.Add(new Dictionary<string, string>
                {
                    ["expirygroup"] = g.Key.ToString("MMMM d, yyyy", Inv), ["strike"] = null, ["drillDownURL"] = null
                });
                foreach (var (verfall, strike, f) in g)
                    zeilen.Add(new Dictionary<string, string>
                    {
                        ["expiryDate"] = verfall.ToString("MMM d", Inv),
                        ["c_Bid"] = f[2], ["c_Ask"] = f[3], ["c_Openinterest"] = f[4],
                        ["strike"] = strike.ToString("0.00", Inv),
                        ["p_Bid"] = f[5], ["p_Ask"] = f[6], ["p_Openinterest"] = f[7],
                        ["drillDownURL"] = $"/market-activity/{bereich}/{symbol.ToLowerInvariant()}/option-chain/call-put-options/" +
                                           $"{symbol.ToLowerInvariant()}--{verfall:yyMMdd}c{strike * 1000:00000000}"
                    });
            }
            return Server.Json(new
            {
                data = new { totalRecord = liste.Count, table = new { rows = zeilen } },
                message = (string)null,
                status = new { rCode = 200 }
            });
        }

        private static DateTime Datum(string text) =>
            DateTime.ParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
