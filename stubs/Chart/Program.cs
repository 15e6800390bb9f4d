// Beispiel des Hosts: erzeugt einen Indikator, setzt Einstellungen (Name=Wert), lädt Kerzen, wartet auf die
// Timer des Indikators, spielt Live-Ereignisse, zeichnet einmal und gibt die Zeichnung, die letzten Werte
// der Datenreihen und die Alarme aus.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace EvdeTix.Chart
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string klasse = null, kerzen = null, ereignisse = null, instrument = "ES", tick = "0.25", warten = "0";
            var einstellungen = new List<(string, string)>();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--kerzen": kerzen = args[++i]; break;
                    case "--ereignisse": ereignisse = args[++i]; break;
                    case "--instrument": instrument = args[++i]; break;
                    case "--tick": tick = args[++i]; break;
                    case "--warten": warten = args[++i]; break;
                    default:
                        var gleich = args[i].IndexOf('=');
                        if (gleich > 0) einstellungen.Add((args[i][..gleich], args[i][(gleich + 1)..]));
                        else klasse = args[i];
                        break;
                }
            }
            if (klasse == null || kerzen == null)
            {
                Console.Error.WriteLine("Aufruf: Chart <Klasse> --kerzen DATEI [--ereignisse DATEI] [--instrument ES] [--tick 0.25] [--warten SEKUNDEN] [Name=Wert ...]");
                return 2;
            }
            var inv = CultureInfo.InvariantCulture;
            var jetzt = DateTime.UtcNow;
            var start = new DateTime(jetzt.Ticks - jetzt.Ticks % (5 * TimeSpan.TicksPerMinute), DateTimeKind.Utc);

            var ind = Host.Erzeugen(klasse);
            foreach (var (name, wert) in einstellungen) Host.Setzen(ind, name, wert);
            var host = new Host(ind, instrument, decimal.Parse(tick, inv));
            host.Geschichte(Dateien.Kerzen(kerzen, start));
            // The pause only waits. Unlike a live platform, no trades or book changes arrive
            // meanwhile, so only work the indicator started itself can run.
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(warten, inv)));
            if (ereignisse != null) host.Spielen(Dateien.Ereignisse(ereignisse, start));

            var zeichnung = host.Zeichnen();
            Console.WriteLine($"== Zeichnung ({zeichnung.Count} Aufrufe) ==");
            zeichnung.ForEach(Console.WriteLine);
            Console.WriteLine("== Datenreihen (letzter Wert) ==");
            host.Reihen().ForEach(Console.WriteLine);
            Console.WriteLine("== Alarme ==");
            host.Alarme().ForEach(Console.WriteLine);
            Console.WriteLine($"== Neuzeichnen angefragt: {host.Neuzeichnungen} ==");
            host.Ende();
            return 0;
        }
    }
}
