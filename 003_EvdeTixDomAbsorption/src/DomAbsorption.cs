/*
 * Draws a live order-book overlay on the candle chart, with absorption labels, a session value
 * area, and markers for hidden (iceberg) orders. Trade and depth callbacks fill shared state under
 * one lock: a rolling trade queue, per-price iceberg trackers and a list of iceberg finds.
 * OnCalculate builds a volume profile from finished bars of the current session. OnRender copies
 * this state under the lock, adds the running candle to get VAH/VAL, and then draws book bars, the
 * bid/ask ratio box, iceberg diamonds and absorption labels from those copies. Depth and trade
 * events ask for redraws at most every 150 ms.
 */
namespace EvdeTix.DomAbsorption;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

// Echtzeit-Orderbuch (DOM) + Absorption + Value Area im Chart:
//  - grosse echte Orders links (Bid) und rechts (Ask) als Balken je Preisstufe,
//  - wer im Buch mehr sitzt (% Käufer contra % Verkäufer, X Preisstufen),
//  - Absorption: viel am Preis gehandelt, der Preis geht aber nicht weiter,
//  - Value Area (VAH/VAL) aus dem Sitzungsvolumenprofil: Preisbereich, in dem
//    etwa 70 % des Volumens gehandelt wurden (Markt-Konsens),
//  - Absorption wird an/nahe VAH/VAL zusätzlich hervorgehoben,
//  - Iceberg-Orders: am Preis wird deutlich mehr gehandelt als sichtbar ist
//    (versteckter Großauftrag), als Diamant markiert
[DisplayName("EvdeTix DOM + Absorption")]
[Category("Order Flow")]
public class DomAbsorption : Indicator
{
    /// <summary>
    /// Hides the default data series and shows no zero values, pins the indicator to the candle
    /// panel, and subscribes custom drawing to the Final layout so OnRender runs above the price
    /// bars.
    /// </summary>
    public DomAbsorption() : base(true)
    {
        DenyToChangePanel = true;
        Panel = IndicatorDataProvider.CandlesPanel;

        if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries vd)
        {
            vd.IsHidden = true;
            vd.ShowZeroValue = false;
        }

        EnableCustomDrawing = true;
        DrawAbovePrice = true;
        SubscribeToDrawingEvents(DrawingLayouts.Final);
    }

    #region Einstellungen

    [DisplayName("1. Große Order ab (Kontrakte/Coins)")]
    public decimal GrosseOrder { get; set; } = 50;

    [DisplayName("3. Verhältnis über so viele Stufen")]
    public int Stufen { get; set; } = 10;

    [DisplayName("1b. Zahlen nur bei den größten Orders je Seite")]
    public int Beschriftungen { get; set; } = 4;

    [DisplayName("4. Absorption ab gehandeltem Volumen")]
    public decimal AbsorptionVolumen { get; set; } = 200;

    [DisplayName("5. Zeitfenster Absorption (Sekunden)")]
    public int Fenster { get; set; } = 60;

    [DisplayName("6. Abstand zu VAH/VAL (Ticks)")]
    public int Zone { get; set; } = 3;

    [DisplayName("7. Absorption nur an VAH/VAL zeigen")]
    public bool NurValueArea { get; set; } = true;

    [DisplayName("9. Alarm bei Absorption an VAH/VAL")]
    public bool Alarm { get; set; }

    [DisplayName("10. Iceberg-Orders erkennen")]
    public bool IcebergZeigen { get; set; } = true;

    [DisplayName("11. Iceberg ab: gehandelt x-mal so viel wie sichtbar")]
    public decimal IcebergFaktor { get; set; } = 2.0m;

    [DisplayName("12. Iceberg mindestens gehandelt (Volumen)")]
    public decimal IcebergMin { get; set; } = 50;

    [DisplayName("13. Iceberg zusätzlich am Orderbuch zeigen")]
    public bool IcebergAmBuch { get; set; }

    [DisplayName("2. Breite des Buchs (Pixel)")]
    public int Breite { get; set; } = 160;

    [DisplayName("8. Value Area (Prozent)")]
    public int ValueAreaProzent { get; set; } = 70;

    #endregion

    #region Zustand

    /// <summary>
    /// Guards the trade queue, the profile, the iceberg trackers, the finds and the session cursor,
    /// which market-data callbacks write and OnRender reads.
    /// </summary>
    private readonly object _lock = new();

    // Jeder Trade mit Zeit, Preis, Volumen und Seite.
    private readonly Queue<(DateTime Time, decimal Price, decimal Volume, bool Buy)> _trades = new();
    // Value-Area-Profil — wird bei neuem Bar um den fertigen Bar erweitert
    // (kein Neuaufbau pro Tick mehr)
    private readonly Dictionary<decimal, decimal> _profilFertig = new();
    /// <summary>
    /// Index of the last finished bar already added to _profilFertig; -1 means none yet.
    /// </summary>
    private int _bisBar = -1;

    /// <summary>
    /// Time of the last redraw request, used by Neuzeichnen to throttle.
    /// </summary>
    private DateTime _letztesNeuzeichnen = DateTime.MinValue;

    // Alarm-Sperre und Iceberg-Erkennung
    private readonly Dictionary<decimal, DateTime> _gemeldet = new();
    /// <summary>
    /// Iceberg tracker per (price, isBid) key; the key side comes from the depth entry type, or
    /// from whether the trade direction was Sell.
    /// </summary>
    private readonly Dictionary<(decimal, bool), Eis> _eis = new();

    // Nachweis: gehandeltes Volumen, das die sichtbare Menge am Preis weit übersteigt
    private readonly List<Fund> _funde = new();

    private readonly RenderFont _schrift = new("Arial", 9);
    private readonly RenderFont _schriftFett = new("Arial", 10, FontStyle.Bold);

    /// <summary>
    /// First bar of the current session; the profile only takes bars from here on.
    /// </summary>
    private int _sitzungStart;
    #endregion

    #region Reset während der Sitzung

    /// <summary>
    /// Clears the cached profile and the iceberg finds, then rewinds the session start and bar
    /// cursor so that following OnCalculate calls rebuild the profile from bar 0. The trade queue
    /// and iceberg trackers are left untouched.
    /// </summary>
    protected override void OnRecalculate()
    {
        // Vollständiges DOM-Archiv je Bar ist nicht verfügbar. Cache leeren,
        // damit der Profilindex den tatsächlichen Sitzungsstart neu widerspiegelt.
        lock (_lock)
        {
            _profilFertig.Clear();
            _funde.Clear();

            _sitzungStart = 0;
            _bisBar = -1;
        }
    }
    #endregion

    #region Bar / Sitzung

    /// <summary>
    /// Runs per bar and adds only bars before the given one, because bar is still forming; the
    /// forming candle is added later in ValueArea.
    /// </summary>
    protected override void OnCalculate(int bar, decimal value)
    {
        // Profil zur neuen Sitzung zurücksetzen
        lock (_lock)
        {
            // The bar > _sitzungStart check keeps a session flag on the bar that already starts
            // the session from clearing the profile again.
            if (IsNewSession(bar) && bar > _sitzungStart)
            {
                _sitzungStart = bar;
                _profilFertig.Clear();
                // Set to bar - 1 so the loop below adds nothing yet; the new session's first bar
                // goes in on the next call. For example, a session starting at bar 50 sets the
                // cursor to 49, and the call for bar 51 then adds bar 50.
                _bisBar = bar - 1;
            }

            // fertige Bars der Sitzung ins Profil übernehmen
            while (_bisBar < bar - 1)
            {
                // Catches up on every bar skipped since the last call, one at a time, so no
                // finished bar is counted twice or missed.
                _bisBar++;

                if (_bisBar >= _sitzungStart)
                    Hinzu(_profilFertig, _bisBar);
            }
        }
    }

    /// <summary>
    /// Adds each price level's volume of the candle into the given profile, summing with whatever
    /// that price already holds. Does nothing if the candle or its levels are missing.
    /// </summary>
    private void Hinzu(Dictionary<decimal, decimal> profil, int bar)
    {
        var levels = GetCandle(bar)?.GetAllPriceLevels();
        if (levels == null)
            return;

        foreach (var level in levels)
        {
            profil.TryGetValue(level.Price, out var v);
            profil[level.Price] = v + level.Volume;
        }
    }
    #endregion

    #region Trades
    /// <summary>
    /// Queues each trade for absorption, then adds its volume to the matching iceberg tracker and
    /// records or refreshes a find once the thresholds are met.
    /// </summary>
    protected override void OnNewTrade(MarketDataArg t)
    {
        lock (_lock)
        {
            // Handelsvolumen für "viel am Preis gehandelt, aber nichts passiert"
            _trades.Enqueue((
                t.Time,
                t.Price,
                t.Volume,
                t.Direction == TradeDirection.Sell));
            // Trims the queue by the new trade's own timestamp so the window moves with market
            // time.
            Aufraeumen(t.Time);

            // Iceberg: am Preis wird deutlich mehr gehandelt als im Buch liegt
            if (t.Direction != TradeDirection.Between
                && _eis.TryGetValue((t.Price, t.Direction == TradeDirection.Sell), out var e))
            {
                // Traded volume keeps adding up for as long as the tracker exists; it only
                // restarts when the depth level empties and MarketDepthChanged removes the key.
                e.Gehandelt += t.Volume;
                e.Zuletzt = DateTime.UtcNow;

                // Both limits must hold. With Sichtbar 40 and factor 2, at least 80 must trade at
                // that level, and at least 50 with the default minimum.
                if (e.Gehandelt >= IcebergMin && e.Gehandelt >= e.Sichtbar * IcebergFaktor)
                {
                    var bid = t.Direction == TradeDirection.Sell;

                    // A find on the same price and side within the last three bars is updated in
                    // place, so one level that keeps refilling gives a single find instead of one
                    // per trade.
                    var vorhanden = _funde.LastOrDefault(x =>
                        x.Preis == t.Price && x.Bid == bid
                        && CurrentBar - 1 - x.Bar <= 3);

                    if (vorhanden == null)
                    {
                        _funde.Add(new Fund
                        {
                            Bar = CurrentBar - 1,
                            Preis = t.Price,
                            Bid = bid,
                            Gehandelt = e.Gehandelt,
                            Sichtbar = e.Sichtbar
                        });

                        // Keeps at most 1000 finds by dropping the oldest.
                        if (_funde.Count > 1000)
                            _funde.RemoveAt(0);
                    }
                    else
                    {
                        vorhanden.Gehandelt = e.Gehandelt;
                        vorhanden.Sichtbar = e.Sichtbar;
                    }
                }
            }

        }
        // Redraw request outside the lock; Neuzeichnen throttles it.
        Neuzeichnen();
    }
    #endregion

    #region Orderbuch

    /// <summary>
    /// Keeps the iceberg trackers in step with visible book sizes; trade-type depth events only
    /// trigger a redraw.
    /// </summary>
    protected override void MarketDepthChanged(MarketDataArg d)
    {
        if (d.DataType != MarketDataType.Trade)
        {
            lock (_lock)
            {
                var k = (d.Price, d.DataType == MarketDataType.Bid);

                // An emptied level drops its tracker, which resets the traded sum for that price
                // and side.
                if (d.Volume <= 0)
                {
                    _eis.Remove(k);
                }
                else if (_eis.TryGetValue(k, out var e))
                {
                    // Stores the largest visible size seen, so the ratio compares traded volume
                    // against the peak shown size and not the latest refill.
                    e.Sichtbar = Math.Max(e.Sichtbar, d.Volume);
                    e.Zuletzt = DateTime.UtcNow;
                }
                else
                {
                    _eis[k] = new Eis
                    {
                        Sichtbar = d.Volume,
                        Zuletzt = DateTime.UtcNow
                    };
                }

                // Above 5000 keys, removes trackers not touched for ten minutes; keys updated
                // within that time stay even if the count remains high.
                if (_eis.Count > 5000)
                {
                    var alt = DateTime.UtcNow.AddMinutes(-10);

                    foreach (var key in _eis
                        .Where(x => x.Value.Zuletzt < alt)
                        .Select(x => x.Key)
                        .ToList())
                    {
                        _eis.Remove(key);
                    }
                }
            }
        }

        Neuzeichnen();
    }
    #endregion

    #region Hilfsmethoden
    /// <summary>
    /// Drops trades older than the window, measured from jetzt. The window is at least 5 seconds:
    /// Fenster 60 keeps 60 s, and Fenster 2 still keeps 5 s.
    /// </summary>
    private void Aufraeumen(DateTime jetzt)
    {
        var grenze = jetzt.AddSeconds(-Math.Max(5, Fenster));

        while (_trades.Count > 0 && _trades.Peek().Time < grenze)
        {
            _trades.Dequeue();
        }
    }

    /// <summary>
    /// Asks for at most one redraw per 150 ms. The timestamp only advances when a chart container
    /// exists, so a missing container does not use up the slot.
    /// </summary>
    private void Neuzeichnen()
    {
        var jetzt = DateTime.UtcNow;

        if ((jetzt - _letztesNeuzeichnen).TotalMilliseconds < 150)
            return;

        if (ChartInfo?.PriceChartContainer is not { } c)
            return;

        _letztesNeuzeichnen = jetzt;

        RedrawChart(new RedrawArg(c.Region));
    }

    /// <summary>
    /// Works on a copy of the finished-bar profile plus the forming candle, so the cached profile
    /// only ever holds finished bars. Returns (0, 0) when there is no volume, which callers read as
    /// no value area.
    /// </summary>
    private (decimal High, decimal Low) ValueArea()
    {
        var profil = new Dictionary<decimal, decimal>(_profilFertig);

        // laufende Candle aus demselben Sitzungsfenster einmalig ergänzen —
        // der übrige Wert kommt aus dem bereits gewachsenen Puffer
        if (CurrentBar > 0 && CurrentBar - 1 >= _sitzungStart)
            Hinzu(profil, CurrentBar - 1);

        if (profil.Count == 0)
            return (0m, 0m);

        var preise = profil.Keys.OrderBy(p => p).ToList();
        var gesamt = profil.Values.Sum();

        // vom Preis mit dem meisten Volumen beidseitig ausdehnen, bis
        // der Profilanteil den gewünschten Wert erreicht
        var start = preise.IndexOf(profil.OrderByDescending(x => x.Value).First().Key);
        var unten = start;
        var oben = start;
        var summe = profil[preise[start]];
        // Target volume: with a total of 1000 and 70 %, expansion stops once at least 700 is
        // covered.
        var ziel = gesamt * ValueAreaProzent / 100m;

        while (summe < ziel && (unten > 0 || oben < preise.Count - 1))
        {
            // -1 marks a side that has no more prices, so the other side always wins the
            // comparison.
            var links = unten > 0 ? profil[preise[unten - 1]] : -1m;
            var rechts = oben < preise.Count - 1 ? profil[preise[oben + 1]] : -1m;

            // Adds the larger neighbour, and the upper one on a tie. Example with volumes 10, 30,
            // 50, 20 at rising prices and a target of 77: start at 50, then 30 < 77 takes 30 (sum
            // 80). The area spans the 2nd and 3rd prices.
            if (rechts >= links)
            {
                oben++;
                summe += rechts;
            }
            else
            {
                unten--;
                summe += links;
            }
        }

        // Returned as (upper, lower) price of the expanded range.
        return (preise[oben], preise[unten]);
    }
    #endregion

    #region Zeichnen
    /// <summary>
    /// Takes a consistent snapshot under the lock and then draws without holding it, in this order:
    /// VAH/VAL lines, book bars with labels, the ratio box, iceberg diamonds, optional book iceberg
    /// tags, and absorption labels.
    /// </summary>
    protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
    {
        var ct = ChartInfo?.PriceChartContainer;
        var tick = InstrumentInfo?.TickSize ?? 0m;

        // Without a chart container or a positive tick size there is nothing to place prices on.
        if (ct == null || tick <= 0)
            return;

        var r = ct.Region;
        // Pixel height of one price row, at least 1, used as the bar thickness.
        var zeile = Math.Max(1, (int)ct.PriceRowHeight);

        List<MarketDataArg> b;
        List<(DateTime Time, decimal Preis, decimal Vol, bool Buy)> t;
        List<(decimal Preis, bool Bid, decimal Sichtbar, decimal Gehandelt)> ice;
        List<Fund> funde;
        decimal vah;
        decimal val;

        lock (_lock)
        {
            b = MarketDepthInfo
                    ?.GetMarketDepthSnapshot()
                    ?.ToList()
                ?? new List<MarketDataArg>();
            // mit der Marktzeit aufräumen (gemeinsame Uhr)
            if (_trades.Count > 0)
            {
                // Trims with whichever is later, market time or the newest trade's time, so the
                // window also shrinks while no trades arrive.
                Aufraeumen(MarketTime >
                           _trades.Last().Time
                        ? MarketTime
                        : _trades.Last().Time);
            }
            t = _trades.ToList();

            // Finds are copied field by field because their fields change under the lock after the
            // lock is released.
            funde = _funde.Select(f => new Fund
            {
                Bar = f.Bar,
                Preis = f.Preis,
                Bid = f.Bid,
                Gehandelt = f.Gehandelt,
                Sichtbar = f.Sichtbar
            }).ToList();
            // Lists trackers that currently meet the iceberg thresholds, for the optional tags
            // next to the book.
            ice = _eis
                .Where(x => x.Value.Gehandelt >= IcebergMin
                         && x.Value.Gehandelt >= x.Value.Sichtbar * IcebergFaktor)
                .Select(x => (x.Key.Item1, x.Key.Item2,
                              x.Value.Sichtbar, x.Value.Gehandelt))
                .ToList();

            (vah, val) = ValueArea();
        }

        // Draws VAH and VAL as dashed lines across the whole chart, each labelled at the left
        // edge.
        if (vah > 0)
        {
            var pen = new RenderPen(Color.FromArgb(200, 255, 170, 0),
                                    1, DashStyle.Dash);

            foreach (var (preis, bez) in new[] { (vah, "VAH"), (val, "VAL") })
            {
                var y = ct.GetYByPrice(preis);
                ctx.DrawLine(pen, r.Left, y, r.Right, y);
                ctx.DrawString($"{bez} {ChartInfo.GetPriceString(preis)}", _schrift,
                               Color.FromArgb(255, 170, 0), r.Left + 4, y - 14);
            }
        }

        // An empty snapshot shows a hint and skips all book, ratio, iceberg and absorption
        // drawing.
        if (b.Count == 0)
        {
            ctx.DrawString("Kein Orderbuch (DOM) für dieses Instrument",
                           _schrift, Color.Gray, r.Right - Breite - 10, r.Top + 6);
        }
        else
        {
            var bids = b.Where(b => b.DataType == MarketDataType.Bid && b.Volume > 0).ToList();
            var asks = b.Where(b => b.DataType == MarketDataType.Ask && b.Volume > 0).ToList();
            // Widest reference for the bar lengths; a non-positive maximum ends the render here,
            // so absorption is skipped too.
            var max = b.Max(b => b.Volume);

            if (max <= 0)
                return;

            var x0 = r.Right - Breite;

            // Zahlen nur bei den größten Orders je Seite
            var grosse = new HashSet<MarketDataArg>(
                bids.Where(b => b.Volume >= GrosseOrder)
                    .OrderByDescending(b => b.Volume).Take(Beschriftungen)
                    .Concat(asks.Where(a => a.Volume >= GrosseOrder)
                    .OrderByDescending(a => a.Volume).Take(Beschriftungen)));

            // Beschriftungen nicht übereinander schreiben
            var frei = new List<int>();

            // Both sides are drawn as bars growing left from the right edge; width scales with
            // volume. With Breite 160, volume 25 and max 100, the bar is 40 px.
            foreach (var order in b)
            {
                if (order.Volume <= 0)
                    continue;

                // Skips levels more than one tick outside the visible price range.
                if (order.Price < ct.Low - tick || order.Price > ct.High + tick)
                    continue;

                var y = ct.GetYByPrice(order.Price);
                var weite = Math.Max(1, (int)(Breite * order.Volume / max));
                var gross = order.Volume >= GrosseOrder;

                var col = order.DataType == MarketDataType.Bid
                    ? (gross ? Color.FromArgb(230, 0, 210, 110) : Color.FromArgb(110, 0, 160, 90))
                    : (gross ? Color.FromArgb(230, 255, 70, 70) : Color.FromArgb(110, 190, 50, 50));

                var rect = new Rectangle(r.Right - weite, y - zeile / 2,
                                         weite, Math.Max(1, zeile - 1));
                ctx.FillRectangle(col, rect);

                if (grosse.Contains(order))
                {
                    // A label is dropped if another label already sits within 14 px vertically.
                    // Rows are taken in snapshot order, so the earlier row wins.
                    if (!frei.Any(yy => Math.Abs(yy - y) < 14))
                    {
                        frei.Add(y);
                        ctx.DrawRectangle(new RenderPen(Color.Yellow, 1), rect);
                        ctx.DrawString(ChartInfo.TryGetMinimizedVolumeString(order.Volume), _schriftFett,
                                       Color.White, Math.Max(x0, r.Right - weite - 46), y - 7);
                    }
                }
            }

            // Sums the Stufen best levels on each side: the highest bids and the lowest asks.
            var bid = bids.OrderByDescending(b => b.Price).Take(Stufen).Sum(b => b.Volume);
            var ask = asks.OrderBy(a => a.Price).Take(Stufen).Sum(a => a.Volume);

            if (bid + ask > 0)
            {
                // Bid share in percent, e.g. bid 300 and ask 100 give 75. The frame turns green at
                // 55 or more, red at 45 or less, and grey in between.
                var anteil = (int)Math.Round(bid * 100 / (bid + ask));
                var gruen = Color.FromArgb(0, 220, 120);
                var rot = Color.FromArgb(255, 85, 85);
                var cyan = Color.FromArgb(0, 230, 230);
                var magenta = Color.FromArgb(255, 80, 200);

                var big = new RenderFont("Arial", 13, FontStyle.Bold);
                var med = new RenderFont("Arial", 11, FontStyle.Bold);
                var small = new RenderFont("Arial", 10);

                var tBid = "Bid " + ChartInfo.TryGetMinimizedVolumeString(bid);
                var tRest = "  /  ";
                var tAsk = "Ask " + ChartInfo.TryGetMinimizedVolumeString(ask);
                var wBid = ctx.MeasureString(tBid, big).Width;
                var wRest = ctx.MeasureString(tRest, big).Width;
                var wAsk = ctx.MeasureString(tAsk, big).Width;

                var zeile2 = $"{anteil} % Käufer im Buch ({Stufen} Stufen)";
                var farbe = anteil >= 55 ? gruen : anteil <= 45 ? rot : Color.LightGray;

                // The most recent find per side is shown in the box.
                var iceBid = funde.LastOrDefault(f => f.Bid);
                var iceAsk = funde.LastOrDefault(f => !f.Bid);

                var iceBidText = iceBid != null
                    ? $"ICE Kauf {ChartInfo.GetPriceString(iceBid.Preis)} ({ChartInfo.TryGetMinimizedVolumeString(iceBid.Gehandelt)})"
                    : "ICE Kauf: noch keiner";

                var iceAskText = iceAsk != null
                    ? $"ICE Verkauf {ChartInfo.GetPriceString(iceAsk.Preis)} ({ChartInfo.TryGetMinimizedVolumeString(iceAsk.Gehandelt)})"
                    : "ICE Verkauf: noch keiner";

                var iceBidW = ctx.MeasureString(iceBidText, small).Width;
                var iceAskW = ctx.MeasureString(iceAskText, small).Width;
                var iceZeile = iceBidW + 20 + iceAskW;

                // The box is as wide as its widest line plus 24 px padding and is centred at the
                // top of the chart.
                var kastenBreite = Math.Max(
                    wBid + wRest + wAsk,
                    Math.Max(ctx.MeasureString(zeile2, med).Width, iceZeile)) + 24;

                var kasten = new Rectangle(
                    r.Left + (r.Width - kastenBreite) / 2,
                    r.Top + 4,
                    kastenBreite,
                    74);

                ctx.FillRectangle(Color.FromArgb(215, 12, 12, 12), kasten);
                ctx.DrawRectangle(new RenderPen(farbe, 2), kasten);

                var x = kasten.Left + 12;
                ctx.DrawString(tBid, big, gruen, x, kasten.Top + 5);
                ctx.DrawString(tRest, big, Color.Gray, x + wBid, kasten.Top + 5);
                ctx.DrawString(tAsk, big, rot, x + wBid + wRest, kasten.Top + 5);

                ctx.DrawString(zeile2, med, farbe, x, kasten.Top + 29);
                ctx.DrawString(iceBidText, small,
                               iceBid != null ? cyan : Color.Gray,
                               x, kasten.Top + 51);

                ctx.DrawString(iceAskText, small,
                               iceAsk != null ? magenta : Color.Gray,
                               x + iceBidW + 20, kasten.Top + 51);
            }

            // Iceberg-Orders: am Preis wurde deutlich mehr gehandelt als im Buch liegt
            if (IcebergZeigen)
            {
                // nahe Funde derselben Seite zu einer Raute zusammenfassen
                var punkte = new List<(int X, int Y, bool Bid, int Anzahl, decimal Gehandelt)>();

                foreach (var f in funde.OrderBy(f => f.Bar))
                {
                    if (f.Bar < ct.FirstVisibleBarNumber || f.Bar > ct.LastVisibleBarNumber)
                        continue;

                    if (f.Preis < ct.Low || f.Preis > ct.High)
                        continue;

                    // Each find is placed at the centre of its bar, at its price.
                    var x = ct.GetXByBar(f.Bar) + (int)(ct.BarsWidth / 2);
                    var y = ct.GetYByPrice(f.Preis);
                    // Merges a find into an earlier diamond on the same side within 14 px
                    // vertically and 70 px horizontally. The merged diamond keeps the first
                    // position, counts the finds and adds up their traded volume.
                    var i = punkte.FindIndex(p =>
                        p.Bid == f.Bid
                        && Math.Abs(p.Y - y) < 14 && Math.Abs(p.X - x) < 70);

                    if (i >= 0)
                    {
                        var p = punkte[i];
                        punkte[i] = (p.X, p.Y, p.Bid, p.Anzahl + 1,
                                     p.Gehandelt + f.Gehandelt);
                    }
                    else
                        punkte.Add((x, y, f.Bid, 1, f.Gehandelt));
                }

                foreach (var p in punkte)
                {
                    var col = p.Bid ? Color.FromArgb(0, 230, 230) : Color.FromArgb(255, 80, 200);
                    // Merged diamonds are drawn one pixel larger.
                    var s = p.Anzahl > 1 ? 8 : 7;

                    ctx.FillPolygon(col, new[]
                    {
                        new Point(p.X, p.Y - s), new Point(p.X + s, p.Y),
                        new Point(p.X, p.Y + s), new Point(p.X - s, p.Y)
                    });

                    var txt = p.Anzahl > 1
                        ? $"ICE {p.Anzahl}× {ChartInfo.TryGetMinimizedVolumeString(p.Gehandelt)}"
                        : "ICE " + ChartInfo.TryGetMinimizedVolumeString(p.Gehandelt);

                    ctx.DrawString(txt, _schriftFett, col, p.X + s + 3, p.Y - 8);
                }
            }

            // Icebergs im Orderbuch selbst markieren — noch lebend vorhanden
            if (IcebergZeigen && IcebergAmBuch)
            {
                foreach (var (preis, amBid, sichtbar, gehandelt) in ice)
                {
                    // Tags only levels still in the current book on that side.
                    if (!(amBid ? bids : asks).Any(b => b.Price == preis))
                        continue;

                    if (preis < ct.Low || preis > ct.High)
                        continue;

                    var y = ct.GetYByPrice(preis);
                    var txt = $"ICE {(amBid ? "Kauf" : "Verkauf")} " +
                              $"{ChartInfo.TryGetMinimizedVolumeString(gehandelt)} " +
                              $"(sichtbar {ChartInfo.TryGetMinimizedVolumeString(sichtbar)})";

                    var w = ctx.MeasureString(txt, _schriftFett).Width + 12;
                    // Placed left of the book area and the 150 px absorption labels, so the two do
                    // not overlap.
                    var r2 = new Rectangle(x0 - 160 - w, y - 9, w, 18);
                    var col = Color.FromArgb(0, 200, 255);

                    ctx.FillRectangle(Color.FromArgb(220, 10, 25, 40), r2);
                    ctx.DrawRectangle(new RenderPen(col, 2), r2);
                    ctx.DrawString(txt, _schriftFett, col, r2.Left + 6, r2.Top + 2);
                }
            }

            var bestBid = bids.Count > 0 ? bids.Max(b => b.Price) : 0m;
            var bestAsk = asks.Count > 0 ? asks.Min(a => a.Price) : 0m;

            // Trades are grouped by price. Buy is true for sell-direction trades, so kauf is
            // volume sold into resting bids and verkauf is the rest.
            foreach (var gruppe in t.GroupBy(t => t.Preis))
            {
                var preis = gruppe.Key;
                var kauf = gruppe.Where(t => t.Buy).Sum(t => t.Vol);
                var verkauf = gruppe.Where(t => !t.Buy).Sum(t => t.Vol);

                string? text = null;
                var col = Color.Orange;

                // Bid absorption: enough volume sold at a price that still has a bid, no trade in
                // the window below it, and the best bid at or above it. In other words, selling
                // did not push the price lower.
                if (kauf >= AbsorptionVolumen
                    && bids.Any(b => b.Price == preis)
                    && !t.Any(t => t.Preis < preis)
                    && bestBid >= preis)
                {
                    text = "ABS Kauf " + ChartInfo.TryGetMinimizedVolumeString(kauf);
                    col = Color.FromArgb(0, 230, 120);
                }
                else if (verkauf >= AbsorptionVolumen
                         && asks.Any(a => a.Price == preis)
                         && !t.Any(t => t.Preis > preis)
                         && bestAsk > 0
                         && bestAsk <= preis)
                {
                    text = "ABS Verkauf " + ChartInfo.TryGetMinimizedVolumeString(verkauf);
                    col = Color.FromArgb(255, 90, 90);
                }

                if (text != null)
                {
                    // liegt der Preis nahe VAH oder VAL?
                    var amVa = vah > 0 && (Math.Abs(preis - vah) <= Zone * tick
                                                  || Math.Abs(preis - val) <= Zone * tick);

                    // With NurValueArea off, absorption is shown everywhere, but only value-area
                    // hits can alert.
                    if (!NurValueArea || amVa)
                    {
                        var y = ct.GetYByPrice(preis);
                        var rect = new Rectangle(x0 - 150, y - 9, 140, 18);
                        ctx.FillRectangle(Color.FromArgb(220, 20, 20, 20), rect);
                        ctx.DrawRectangle(new RenderPen(col, 2), rect);
                        ctx.DrawString(text + (amVa ? " · VA" : ""), _schriftFett, col,
                                       rect.Left + 5, rect.Top + 2);

                        if (Alarm && amVa)
                            Melden(preis, text);
                    }
                }
            }
        }
    }
    #endregion

    #region Iceberg-Tracking
    /// <summary>
    /// Iceberg tracker for one price and side: the largest visible size seen, the volume traded
    /// since it appeared, and the time of the last update.
    /// </summary>
    private sealed class Eis
    {
        public decimal Sichtbar;
        public decimal Gehandelt;
        public DateTime Zuletzt;
    }

    /// <summary>
    /// Recorded iceberg find, tied to the bar that was last when it triggered.
    /// </summary>
    private sealed class Fund
    {
        public int Bar;
        public decimal Preis;
        public bool Bid;
        public decimal Gehandelt;
        public decimal Sichtbar;
    }
    #endregion

    #region Alarm
    /// <summary>
    /// Alerts at most once per price within Fenster seconds, counted from the last alert at that
    /// price in UTC.
    /// </summary>
    private void Melden(decimal preis, string text)
    {
        var now = DateTime.UtcNow;

        if (_gemeldet.TryGetValue(preis, out var zuletzt)
            && (now - zuletzt).TotalSeconds < Fenster)
        {
            return;
        }

        _gemeldet[preis] = now;
        AddAlert("Alert1",
                 $"{InstrumentInfo?.Instrument}: {text} bei " +
                 $"{ChartInfo.GetPriceString(preis)} (Value Area)");
    }
    #endregion
}
