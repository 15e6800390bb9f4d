// Stand-in der ATAS-Indikator-API (Namensraum ATAS.Indicators), geschrieben nach den Aufrufstellen der elf Teile.
// ATAS selbst ist ein Host-Programm und wird nicht nachgebaut: hier steht nur, was die Teile aufrufen, plus
// die internen Einstiege, über die das Beispiel in stubs/Chart die Rolle des Hosts spielt.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using OFT.Rendering.Context;

namespace ATAS.Indicators
{
    [Flags]
    public enum DrawingLayouts { Historical = 2, Intrabar = 4, Final = 8 }

    public enum VisualMode { Histogram, Dash, Dot }

    public enum TradeDirection { Buy, Sell, Between }

    public enum MarketDataType { Trade, Bid, Ask }

    public static class IndicatorDataProvider
    {
        public const string CandlesPanel = "Chart";
        public const string NewPanel = "NewPanel";

        public static class PanelType
        {
            public const string Chart = "Chart";
        }
    }

    public class InstrumentInfo
    {
        public decimal TickSize { get; internal set; }
        public string Instrument { get; internal set; }
    }

    /// <summary>Gehandeltes Volumen einer Preisstufe der Kerze.</summary>
    public class PriceVolume
    {
        public decimal Price { get; internal set; }
        public decimal Volume { get; internal set; }
    }

    public class IndicatorCandle
    {
        internal readonly SortedDictionary<decimal, PriceVolume> Stufen = new();

        public DateTime Time { get; internal set; }
        public DateTime LastTime { get; internal set; }
        public decimal Open { get; internal set; }
        public decimal High { get; internal set; }
        public decimal Low { get; internal set; }
        public decimal Close { get; internal set; }
        public decimal Volume { get; internal set; }
        public decimal Delta { get; internal set; }

        public IEnumerable<PriceVolume> GetAllPriceLevels() => Stufen.Values.ToList();

        internal void StufeDazu(decimal preis, decimal menge)
        {
            if (!Stufen.TryGetValue(preis, out var s)) Stufen[preis] = s = new PriceVolume { Price = preis };
            s.Volume += menge;
        }
    }

    public class MarketDataArg
    {
        public DateTime Time { get; set; }
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
        public TradeDirection Direction { get; set; }
        public MarketDataType DataType { get; set; }
    }

    public class RedrawArg
    {
        internal readonly Rectangle Bereich;

        public RedrawArg(Rectangle bereich) => Bereich = bereich;
    }

    public interface IChartContainer
    {
        Rectangle Region { get; }
        int FirstVisibleBarNumber { get; }
        int LastVisibleBarNumber { get; }
        decimal High { get; }
        decimal Low { get; }
        decimal PriceRowHeight { get; }
        decimal BarsWidth { get; }
        int GetXByBar(int bar, bool isStartOfBar = true);
        int GetYByPrice(decimal price, bool isStartOfPrice = true);
    }

    /// <summary>Bildbereich eines Panels: alle geladenen Kerzen sichtbar, Zeit und Preis linear abgebildet.</summary>
    internal sealed class ChartBereich : IChartContainer
    {
        private readonly Indicator _ind;

        internal ChartBereich(Indicator ind, Rectangle region)
        {
            _ind = ind;
            Region = region;
        }

        public Rectangle Region { get; }
        /// <summary>
        /// Every loaded candle counts as visible here: the first bar is 0, the last is the newest,
        /// and High and Low span all candles. In ATAS these follow the scrolled and zoomed view.
        /// </summary>
        public int FirstVisibleBarNumber => 0;
        public int LastVisibleBarNumber => _ind.Kerzen.Count - 1;
        public decimal High => _ind.Kerzen.Count > 0 ? _ind.Kerzen.Max(k => k.High) : 0;
        public decimal Low => _ind.Kerzen.Count > 0 ? _ind.Kerzen.Min(k => k.Low) : 0;
        private decimal Spanne => Math.Max(High - Low, Math.Max(_ind.InstrumentInfo?.TickSize ?? 1, 0.00000001m));
        public decimal PriceRowHeight => Region.Height * (_ind.InstrumentInfo?.TickSize ?? 0) / Spanne;
        public decimal BarsWidth => (decimal)Region.Width / Math.Max(1, _ind.Kerzen.Count);
        public int GetXByBar(int bar, bool isStartOfBar = true) => Region.Left + (int)Math.Round(bar * BarsWidth);
        public int GetYByPrice(decimal price, bool isStartOfPrice = true) =>
            Region.Top + (int)Math.Round((High - price) * Region.Height / Spanne);
    }

    public class ChartInfo
    {
        internal decimal Tick;

        public IChartContainer PriceChartContainer { get; internal set; }
        public string TimeFrame { get; internal set; }

        /// <summary>Preis mit so vielen Nachkommastellen wie der Tick.</summary>
        public string GetPriceString(decimal price)
        {
            var t = Tick.ToString(CultureInfo.InvariantCulture);
            var stellen = Tick <= 0 ? 2 : t.Contains('.') ? t.TrimEnd('0').Length - t.IndexOf('.') - 1 : 0;
            return Math.Round(price, stellen).ToString("F" + stellen, CultureInfo.InvariantCulture);
        }

        /// <summary>Kürzt Tausender zu K und Millionen zu M.</summary>
        public string TryGetMinimizedVolumeString(decimal volume)
        {
            var inv = CultureInfo.InvariantCulture;
            var a = Math.Abs(volume);
            return a >= 1_000_000m ? (volume / 1_000_000m).ToString("0.##", inv) + "M"
                 : a >= 1_000m ? (volume / 1_000m).ToString("0.##", inv) + "K"
                 : volume.ToString("0.##", inv);
        }
    }

    public class MarketDepthInfo
    {
        internal readonly Dictionary<(decimal, MarketDataType), decimal> Buch = new();

        public IEnumerable<MarketDataArg> GetMarketDepthSnapshot()
        {
            lock (Buch)
                return Buch.Select(x => new MarketDataArg { Price = x.Key.Item1, DataType = x.Key.Item2, Volume = x.Value })
                    .OrderByDescending(x => x.Price).ToList();
        }
    }

    public class ValueDataSeries
    {
        internal readonly string Name;
        private readonly List<decimal> _werte = new();
        internal readonly SortedSet<int> Linienenden = new();

        public ValueDataSeries(string name) => Name = name;

        public bool IsHidden { get; set; }
        public bool ShowZeroValue { get; set; } = true;
        public VisualMode VisualType { get; set; }
        public int Width { get; set; } = 1;
        public OFT.Rendering.Settings.LineDashStyle LineDashStyle { get; set; }
        public System.Windows.Media.Color Color { get; set; }
        public Color RenderColor { get; set; }

        public decimal this[int bar]
        {
            get { lock (_werte) return bar >= 0 && bar < _werte.Count ? _werte[bar] : 0; }
            set
            {
                lock (_werte)
                {
                    while (_werte.Count <= bar) _werte.Add(0);
                    _werte[bar] = value;
                }
            }
        }

        public void SetPointOfEndLine(int bar) { lock (Linienenden) Linienenden.Add(bar); }

        internal void Leeren()
        {
            lock (_werte) _werte.Clear();
            lock (Linienenden) Linienenden.Clear();
        }
    }

    public class RangeValue
    {
        public decimal Upper { get; set; }
        public decimal Lower { get; set; }
    }

    public class RangeDataSeries
    {
        internal readonly string Name;
        private readonly List<RangeValue> _werte = new();

        public RangeDataSeries(string id, string name) => Name = name;

        public System.Windows.Media.Color RangeColor { get; set; }
        public bool DrawAbovePrice { get; set; }

        public RangeValue this[int bar]
        {
            get
            {
                lock (_werte)
                {
                    while (_werte.Count <= bar) _werte.Add(new RangeValue());
                    return _werte[bar];
                }
            }
        }

        internal void Leeren() { lock (_werte) _werte.Clear(); }
    }

    public abstract class Indicator
    {
        /// <summary>Eine Sperre für Rechnen, Ereignisse und Zeichnen: der Host ruft nie zwei davon zugleich.</summary>
        internal readonly object HostSperre = new();
        internal readonly List<IndicatorCandle> Kerzen = new();
        internal DrawingLayouts Ebenen;
        internal readonly List<string> Alarme = new();
        internal int Neuzeichnungen;

        protected Indicator(bool enableCustomDrawing)
        {
            EnableCustomDrawing = enableCustomDrawing;
            DataSeries.Add(new ValueDataSeries("Wert"));
        }

        public bool DenyToChangePanel { get; set; }
        public string Panel { get; set; } = IndicatorDataProvider.CandlesPanel;
        public bool EnableCustomDrawing { get; set; }
        public bool DrawAbovePrice { get; set; }
        public List<object> DataSeries { get; } = new();

        public InstrumentInfo InstrumentInfo { get; internal set; }
        public ChartInfo ChartInfo { get; internal set; }
        public IChartContainer Container { get; internal set; }
        public MarketDepthInfo MarketDepthInfo { get; } = new();
        public int CurrentBar { get; private set; }
        public DateTime MarketTime { get; internal set; }

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => Ebenen |= layouts;

        public IndicatorCandle GetCandle(int bar) => bar >= 0 && bar < Kerzen.Count ? Kerzen[bar] : null;

        /// <summary>Neue Sitzung: das UTC-Datum der Kerze weicht von dem der vorigen ab.</summary>
        public bool IsNewSession(int bar) =>
            bar > 0 && bar < Kerzen.Count && Kerzen[bar].Time.Date != Kerzen[bar - 1].Time.Date;

        /// <summary>
        /// This only counts the request, ignores the argument and redraws nothing. In ATAS this
        /// call asks the platform to redraw the chart.
        /// </summary>
        protected void RedrawChart(RedrawArg arg) => System.Threading.Interlocked.Increment(ref Neuzeichnungen);

        protected void AddAlert(string id, string text) { lock (Alarme) Alarme.Add(text); }

        /// <summary>Ganze Neuberechnung: OnRecalculate, leere Reihen, dann OnCalculate für jede Kerze.</summary>
        public void RecalculateValues()
        {
            lock (HostSperre)
            {
                OnRecalculate();
                foreach (var s in DataSeries)
                    if (s is ValueDataSeries v) v.Leeren();
                    else if (s is RangeDataSeries r) r.Leeren();
                CurrentBar = Kerzen.Count;
                for (var bar = 0; bar < Kerzen.Count; bar++) OnCalculate(bar, Kerzen[bar].Close);
            }
        }

        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnRecalculate() { }
        protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }
        protected virtual void OnInitialize() { }
        protected virtual void OnDispose() { }
        protected virtual void OnNewTrade(MarketDataArg trade) { }
        protected virtual void MarketDepthChanged(MarketDataArg depth) { }

        // ---- Einstiege des Hosts (stubs/Chart) ----

        internal void HostStart() { lock (HostSperre) OnInitialize(); }

        internal void HostEnde() { lock (HostSperre) OnDispose(); }

        internal void HostKerze(int bar)
        {
            lock (HostSperre)
            {
                CurrentBar = Kerzen.Count;
                OnCalculate(bar, Kerzen[bar].Close);
            }
        }

        internal void HostHandel(MarketDataArg handel) { lock (HostSperre) OnNewTrade(handel); }

        internal void HostBuch(MarketDataArg aenderung) { lock (HostSperre) MarketDepthChanged(aenderung); }

        /// <summary>OnRender einmal je abonnierter Ebene, jede allein, Historical zuerst und Final zuletzt.</summary>
        internal void HostZeichne(RenderContext ctx)
        {
            lock (HostSperre)
                foreach (var ebene in new[] { DrawingLayouts.Historical, DrawingLayouts.Intrabar, DrawingLayouts.Final })
                    if (Ebenen.HasFlag(ebene)) OnRender(ctx, ebene);
        }
    }
}
