using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ATAS.Indicators;
using EvdeTix.Chart;

namespace EvdeTixTests
{
    /// <summary>Baut Charts für die Tests über denselben Host wie das Beispiel.</summary>
    internal static class Hilfen
    {
        public static readonly DateTime Tag = new(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);

        public static Kerze K(DateTime zeit, decimal o, decimal h, decimal l, decimal c, decimal vol = 100, decimal delta = 0,
            params (decimal, decimal)[] stufen) => new(zeit, o, h, l, c, vol, delta, stufen.Length > 0 ? stufen : null);

        /// <summary>Host mit geladener Geschichte; Einstellungen werden vorher wie im Einstellungsfenster gesetzt.</summary>
        public static Host Laden(Indicator ind, IEnumerable<Kerze> kerzen, string instrument = "ES", decimal tick = 0.25m,
            params (string, string)[] einstellungen)
        {
            foreach (var (n, w) in einstellungen) Host.Setzen(ind, n, w);
            var host = new Host(ind, instrument, tick);
            host.Geschichte(kerzen);
            return host;
        }

        /// <summary>Ein freier Port auf 127.0.0.1 für einen Ersatz-Server im Test.</summary>
        public static int FreierPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static readonly Lazy<string> _dokumente = new(() =>
        {
            var home = Path.Combine(Path.GetTempPath(), "evdetix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents", "EvdeTix Indikatoren"));
            Environment.SetEnvironmentVariable("HOME", home);
            return Path.Combine(home, "Documents", "EvdeTix Indikatoren");
        });

        /// <summary>Ordner "EvdeTix Indikatoren" in einem Dokumente-Ordner der Tests (HOME wird dafür umgesetzt).</summary>
        public static string Dokumente => _dokumente.Value;

        /// <summary>Die Texte aller DrawString-Aufrufe.</summary>
        public static List<string> Texte(this IEnumerable<string> zeichnung) =>
            zeichnung.Where(z => z.StartsWith("DrawString")).Select(z => z[(z.IndexOf('"') + 1)..^1]).ToList();
    }
}
