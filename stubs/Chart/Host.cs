// Spielt die Rolle des ATAS-Hosts für einen Indikator: lädt den Chart, ruft OnInitialize, die Berechnung
// jeder Kerze, Handel und Orderbuch wie die Plattform, und zeichnet in den aufzeichnenden Stand-in-Renderer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ATAS.Indicators;
using OFT.Rendering.Context;

namespace EvdeTix.Chart
{
    /// <summary>Eine Kerze aus der Kerzendatei.</summary>
    public sealed record Kerze(DateTime Zeit, decimal Open, decimal High, decimal Low, decimal Close,
        decimal Volumen, decimal Delta, IReadOnlyList<(decimal Preis, decimal Volumen)> Stufen = null);

    /// <summary>Ein Live-Ereignis: Handel (Kauf/Verkauf) oder Änderung einer Stufe im Buch (Bid/Ask).</summary>
    public sealed record Ereignis(DateTime Zeit, string Art, decimal Preis, decimal Menge);

    public sealed class Host
    {
        public static readonly Rectangle PreisBereich = new(0, 0, 1200, 600);
        public static readonly Rectangle PanelBereich = new(0, 610, 1200, 150);

        public Indicator Indikator { get; }
        private TimeSpan _rahmen = TimeSpan.FromMinutes(1);

        public Host(Indicator indikator, string instrument, decimal tick)
        {
            Indikator = indikator;
            indikator.InstrumentInfo = new InstrumentInfo { Instrument = instrument, TickSize = tick };
            var preis = new ChartBereich(indikator, PreisBereich);
            indikator.ChartInfo = new ChartInfo { Tick = tick, PriceChartContainer = preis, TimeFrame = "M1" };
            indikator.Container = indikator.Panel == IndicatorDataProvider.NewPanel ? new ChartBereich(indikator, PanelBereich) : preis;
        }

        /// <summary>Erzeugt einen Indikator der elf Teile nach seinem Klassennamen.</summary>
        public static Indicator Erzeugen(string klasse)
        {
            foreach (var datei in Directory.GetFiles(AppContext.BaseDirectory, "EvdeTix*.dll"))
            {
                var typ = Assembly.LoadFrom(datei).GetTypes()
                    .FirstOrDefault(t => t.Name == klasse && typeof(Indicator).IsAssignableFrom(t) && !t.IsAbstract);
                if (typ != null) return (Indicator)Activator.CreateInstance(typ);
            }
            throw new ArgumentException("Unbekannter Indikator: " + klasse);
        }

        /// <summary>Setzt eine Eigenschaft wie das Einstellungsfenster (Zahl, Wahrheitswert, Aufzählung, Text).</summary>
        public static void Setzen(object ziel, string name, string wert)
        {
            var p = ziel.GetType().GetProperty(name) ?? throw new ArgumentException("Unbekannte Einstellung: " + name);
            var typ = p.PropertyType;
            object v = typ == typeof(string) ? wert
                : typ.IsEnum ? Enum.Parse(typ, wert, true)
                : Convert.ChangeType(wert, typ, CultureInfo.InvariantCulture);
            p.SetValue(ziel, v);
        }

        /// <summary>Lädt die Geschichte: OnInitialize, dann OnRecalculate und OnCalculate für jede Kerze.</summary>
        public void Geschichte(IEnumerable<Kerze> kerzen)
        {
            foreach (var k in kerzen)
            {
                var c = new IndicatorCandle
                {
                    Time = k.Zeit, LastTime = k.Zeit, Open = k.Open, High = k.High, Low = k.Low,
                    Close = k.Close, Volume = k.Volumen, Delta = k.Delta
                };
                foreach (var (p, v) in k.Stufen ?? Array.Empty<(decimal, decimal)>()) c.StufeDazu(p, v);
                Indikator.Kerzen.Add(c);
            }
            var n = Indikator.Kerzen.Count;
            // The bar length comes from the gap between the first two loaded candles and stays one
            // minute with fewer candles. In ATAS the time frame is a chart setting.
            if (n > 1) _rahmen = Indikator.Kerzen[1].Time - Indikator.Kerzen[0].Time;
            Indikator.ChartInfo.TimeFrame = "M" + (int)_rahmen.TotalMinutes;
            if (n > 0) Indikator.MarketTime = Indikator.Kerzen[n - 1].Time;
            Indikator.HostStart();
            Indikator.RecalculateValues();
        }

        public void Spielen(IEnumerable<Ereignis> ereignisse)
        {
            foreach (var e in ereignisse)
                if (e.Art is "Bid" or "Ask") Buch(e.Zeit, e.Art == "Bid" ? MarketDataType.Bid : MarketDataType.Ask, e.Preis, e.Menge);
                else Handel(e.Zeit, e.Preis, e.Menge, e.Art == "Kauf" ? TradeDirection.Buy : e.Art == "Verkauf" ? TradeDirection.Sell : TradeDirection.Between);
        }

        /// <summary>Ein Handel verlängert die neueste Kerze oder eröffnet die nächste, dann OnCalculate und OnNewTrade.</summary>
        public void Handel(DateTime zeit, decimal preis, decimal menge, TradeDirection seite)
        {
            var ind = Indikator;
            IndicatorCandle c;
            lock (ind.HostSperre)
            {
                var letzte = ind.Kerzen.LastOrDefault();
                if (letzte == null || zeit >= letzte.Time + _rahmen)
                {
                    var beginn = letzte == null ? zeit : letzte.Time + _rahmen * Math.Floor((zeit - letzte.Time) / _rahmen);
                    c = new IndicatorCandle { Time = beginn, Open = preis, High = preis, Low = preis };
                    ind.Kerzen.Add(c);
                }
                else c = letzte;
                c.High = Math.Max(c.High, preis);
                c.Low = Math.Min(c.Low, preis);
                c.Close = preis;
                c.Volume += menge;
                c.Delta += seite == TradeDirection.Buy ? menge : seite == TradeDirection.Sell ? -menge : 0;
                c.LastTime = zeit;
                c.StufeDazu(preis, menge);
                ind.MarketTime = zeit;
            }
            ind.HostKerze(ind.Kerzen.Count - 1);
            ind.HostHandel(new MarketDataArg { Time = zeit, Price = preis, Volume = menge, Direction = seite, DataType = MarketDataType.Trade });
        }

        /// <summary>Neue Menge einer Stufe im Buch (0 = Stufe weg), dann MarketDepthChanged.</summary>
        public void Buch(DateTime zeit, MarketDataType seite, decimal preis, decimal menge)
        {
            var buch = Indikator.MarketDepthInfo.Buch;
            lock (buch)
                if (menge <= 0) buch.Remove((preis, seite));
                else buch[(preis, seite)] = menge;
            Indikator.MarketTime = zeit;
            Indikator.HostBuch(new MarketDataArg { Time = zeit, Price = preis, Volume = menge, DataType = seite });
        }

        /// <summary>Zeichnet alle abonnierten Ebenen und gibt die festgehaltenen Aufrufe zurück.</summary>
        public List<string> Zeichnen()
        {
            var ctx = new RenderContext();
            Indikator.HostZeichne(ctx);
            return ctx.Aufrufe.Select(a => a.ToString()).ToList();
        }

        /// <summary>Letzter Wert jeder Datenreihe (bei Flächen obere und untere Grenze).</summary>
        public List<string> Reihen()
        {
            var bar = Indikator.Kerzen.Count - 1;
            var inv = CultureInfo.InvariantCulture;
            return Indikator.DataSeries.Select(s => s switch
            {
                ValueDataSeries v => $"{v.Name}: {v[bar].ToString("0.####", inv)}",
                RangeDataSeries r => $"{r.Name}: {r[bar].Upper.ToString("0.####", inv)} / {r[bar].Lower.ToString("0.####", inv)}",
                _ => s.ToString()
            }).ToList();
        }

        public List<string> Alarme() { lock (Indikator.Alarme) return Indikator.Alarme.ToList(); }

        public int Neuzeichnungen => Indikator.Neuzeichnungen;

        public void Ende() => Indikator.HostEnde();
    }
}
