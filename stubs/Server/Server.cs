// Ersatz-Server für die öffentlichen Marktdaten-Dienste, die die Teile 002, 005, 006, 010 und 011 lesen
// (Binance Futures, Deribit, Nasdaq-Optionsketten). Diese Server sind hier nicht erreichbar; dieser hier
// läuft auf 127.0.0.1 und beantwortet nur die Anfragen der Teile, berechnet aus den Dateien eines Ordners
// und den Parametern der Anfrage. Was er nicht hat, beantwortet er mit einem Fehlerstatus.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace EvdeTix.Server
{
    /// <summary>Antwort eines Dienstes: HTTP-Status und JSON-Text.</summary>
    public sealed record Antwort(int Status, string Json);

    /// <summary>Ein Dienst beantwortet die Pfade, die ihm gehören, und gibt sonst null zurück.</summary>
    public delegate Antwort Dienst(string pfad, NameValueCollection parameter, Server server);

    public sealed class Server : IDisposable
    {
        private static readonly Dienst[] Dienste = { Binance.Antworten, Deribit.Antworten, Nasdaq.Antworten };

        private readonly HttpListener _listener = new();

        /// <summary>Ordner der Datendateien.</summary>
        public string Ordner { get; }

        /// <summary>Startzeit, auf 5 Minuten abgerundet: relative Zeiten der Dateien zählen von hier.</summary>
        public DateTime Start { get; }

        public string Adresse { get; }

        public Server(string ordner, int port)
        {
            Ordner = ordner;
            var jetzt = DateTime.UtcNow;
            Start = new DateTime(jetzt.Ticks - jetzt.Ticks % (5 * TimeSpan.TicksPerMinute), DateTimeKind.Utc);
            Adresse = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Adresse + "/");
            _listener.Start();
            Task.Run(Schleife);
        }

        /// <summary>Zeit aus einer Datendatei: UTC (ISO) oder negative Minuten relativ zum Start.</summary>
        public DateTime Zeit(string text) =>
            text.StartsWith('-') || text == "0"
                ? Start.AddMinutes(double.Parse(text, CultureInfo.InvariantCulture))
                : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        /// <summary>Tag aus einer Datendatei: Datum (2026-12-18) oder Zahl der Tage ab dem Start.</summary>
        public DateTime Tag(string text) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tage)
                ? Start.Date.AddDays(tage)
                : DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        /// <summary>Zeilen einer Datendatei ohne Kommentare und Kopfzeile, Felder mit Komma getrennt; null, wenn es sie nicht gibt.</summary>
        public List<string[]> Zeilen(string datei)
        {
            var pfad = Path.Combine(Ordner, datei);
            if (!File.Exists(pfad)) return null;
            var zeilen = new List<string[]>();
            foreach (var z in File.ReadLines(pfad))
            {
                var t = z.Trim();
                if (t.Length == 0 || t.StartsWith('#') || char.IsLetter(t[0])) continue;
                zeilen.Add(Array.ConvertAll(t.Split(','), f => f.Trim()));
            }
            return zeilen;
        }

        public static Antwort Fehler(int status, string text) =>
            new(status, "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(text) + "}");

        public static Antwort Json(object o) => new(200, System.Text.Json.JsonSerializer.Serialize(o));

        private async Task Schleife()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Antwort a;
                try
                {
                    a = null;
                    foreach (var d in Dienste)
                        if ((a = d(ctx.Request.Url.AbsolutePath, ctx.Request.QueryString, this)) != null) break;
                    a ??= Fehler(404, "unbekannter Pfad");
                }
                catch (Exception e) { a = Fehler(400, e.Message); }
                var bytes = Encoding.UTF8.GetBytes(a.Json);
                ctx.Response.StatusCode = a.Status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Aufruf: Server <Datenordner> [Port, Standard 8765]");
                return 2;
            }
            using var s = new Server(args[0], args.Length > 1 ? int.Parse(args[1]) : 8765);
            Console.WriteLine($"Ersatz-Server läuft auf {s.Adresse} mit Daten aus {args[0]} (Ende mit Strg+C)");
            Task.Delay(-1).Wait();
            return 0;
        }
    }
}
