/*
 * Draws a bid/ask price ladder as an overlay at the right edge of the price chart, with bid and
 * ask volume, the last traded quantity (LTQ) and an optional Work column that gets only a header
 * and a background. Trade callbacks fold each trade into a price bucket under a lock. Trade
 * callbacks and depth callbacks both ask for a repaint, which is throttled to one every 120 ms.
 * OnRender copies the depth snapshot and the trade state under the same lock, sums the book volume
 * into price buckets and keeps the nearest buckets on each side. It then draws an odd number of
 * rows centred on the bucket of the last price.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace EvdeTix.DomLeiter
{
    /// <summary>
    /// These attributes set the name and group under which the indicator appears in the platform.
    /// </summary>
    [DisplayName("EvdeTix DOM (Bid/Ask-Leiter)")]
    [Category("Order Flow")]
    public class DomLeiter : Indicator
    {
        // --- Theme: dunkles Terminal mit blauem Bid und rotem Ask ----------------
        private static readonly Color Hintergrund  = Color.FromArgb(0x17, 0x17, 0x1F);
        private static readonly Color Raster       = Color.FromArgb(0x10, 0x10, 0x15);
        private static readonly Color WorkSpalte   = Color.FromArgb(0x19, 0x1C, 0x21);
        /// <summary>
        /// BidOben/BidUnten and AskOben/AskUnten are the end points of each side's vertical
        /// gradient, blended by Mischen from the top row (t = 0) to the bottom row (t = 1).
        /// </summary>
        private static readonly Color BidOben      = Color.FromArgb(0x1C, 0x27, 0x3A);
        private static readonly Color BidUnten     = Color.FromArgb(0x13, 0x18, 0x24);
        private static readonly Color PreisSpalte  = Color.FromArgb(0x11, 0x12, 0x17);
        private static readonly Color AskOben      = Color.FromArgb(0x29, 0x15, 0x1B);
        private static readonly Color AskUnten     = Color.FromArgb(0x1A, 0x11, 0x15);
        /// <summary>
        /// Solid fills for rows whose bucket holds volume; the text on them is white.
        /// </summary>
        private static readonly Color BidZelle     = Color.FromArgb(0x24, 0x61, 0xE1);
        private static readonly Color AskZelle     = Color.FromArgb(0xC2, 0x20, 0x2E);
        /// <summary>
        /// Used when LtqFarbig is off or the trade direction is Between; its text is then black
        /// instead of white.
        /// </summary>
        private static readonly Color LtqZelle     = Color.FromArgb(0xFE, 0xFE, 0xFF);
        private static readonly Color LtqKauf      = Color.FromArgb(0x3A, 0xA5, 0x48);
        private static readonly Color LtqVerkauf   = Color.FromArgb(0xC2, 0x20, 0x2E);
        private static readonly Color KopfText     = Color.FromArgb(0xA8, 0xA8, 0xB2);
        private static readonly Color KopfBid      = Color.FromArgb(0x4A, 0x80, 0xE8);
        private static readonly Color KopfAsk      = Color.FromArgb(0xD8, 0x34, 0x48);
        private static readonly Color PreisText    = Color.FromArgb(0xC8, 0xC8, 0xD0);
        /// <summary>
        /// Background tint behind the Bids and Asks header cells only.
        /// </summary>
        private static readonly Color KopfBidFeld  = Color.FromArgb(0x0E, 0x1B, 0x2B);
        private static readonly Color KopfAskFeld  = Color.FromArgb(0x26, 0x18, 0x1A);

        // ---------------------------- Einstellungen ---------------------------
        [DisplayName("1. Preis je Zeile (z. B. 5 = 5 Dollar bei BTC)")]
        public decimal Stufe { get; set; } = 5m;

        /// <summary>
        /// Clamped to at least 5 at render, then cut to what fits the chart height and made odd.
        /// </summary>
        [DisplayName("2. Anzahl Zeilen")]
        public int Zeilen { get; set; } = 31;

        /// <summary>
        /// Clamped to at least 14 px; every column width is a multiple of this value.
        /// </summary>
        [DisplayName("3. Zeilenhöhe (Pixel)")]
        public int Hoehe { get; set; } = 22;

        /// <summary>
        /// Clamped to at least 7 at render.
        /// </summary>
        [DisplayName("4. Schriftgröße")]
        public int Schrift { get; set; } = 10;

        /// <summary>
        /// Negative values are treated as 0.
        /// </summary>
        [DisplayName("5. Abstand vom rechten Rand (Pixel)")]
        public int AbstandRechts { get; set; } = 0;

        [DisplayName("6. Spalte Work zeigen")]
        public bool WorkZeigen { get; set; } = true;

        /// <summary>
        /// Menge clamps this to 0..4 decimal places.
        /// </summary>
        [DisplayName("7. Nachkommastellen der Mengen")]
        public int Stellen { get; set; } = 0;

        /// <summary>
        /// Zero or negative keeps every bucket of both sides.
        /// </summary>
        [DisplayName("8. Stufen je Seite (0 = alle)")]
        public int StufenJeSeite { get; set; } = 10;

        [DisplayName("9. LTQ nach Richtung färben (grün Kauf, rot Verkauf)")]
        public bool LtqFarbig { get; set; } = true;

        /// <summary>
        /// Guards the four LTQ fields between the trade callback and OnRender, and is also held
        /// while OnRender reads the depth snapshot.
        /// </summary>
        private readonly object _lock = new();

        // Der letzte Handel eingefroren, mit seiner Richtung
        private decimal _ltqPreis;
        /// <summary>
        /// Volume summed over consecutive trades in the bucket _ltqPreis; it restarts when a trade
        /// lands in another bucket.
        /// </summary>
        private decimal _ltqMenge;
        /// <summary>
        /// Raw, unbucketed last price that centres the ladder; it stays 0 until the first trade
        /// arrives.
        /// </summary>
        private decimal _letzterKurs;
        private TradeDirection _ltqRichtung;

        public DomLeiter()
            : base(true)
        {
            // Pins the indicator to the price chart panel.
            DenyToChangePanel = true;
            Panel = IndicatorDataProvider.PanelType.Chart;

            // Hides the default value series so that only the custom drawing is visible.
            if (DataSeries.Count > 0 &&
                DataSeries[0] is ValueDataSeries serie)
            {
                serie.IsHidden = true;
                serie.ShowZeroValue = false;
            }

            EnableCustomDrawing = true;
            DrawAbovePrice = true;

            // Custom drawing is subscribed on the final layout and drawn above the price.
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        protected override void OnCalculate(int bar, decimal value)
        {
        }

        // Letzter Handel: aktualisiert die eingefrorene LTQ-Zelle
        protected override void OnNewTrade(MarketDataArg trade)
        {
            lock (_lock)
            {
                var eimer = Eimer(trade.Price);

                // Example with Stufe 5: trades at 100002.5 and 100004 both floor to 100000, so
                // their volumes add; a later trade at 100006 floors to 100005 and replaces the
                // sum.
                if (eimer == _ltqPreis)
                {
                    _ltqMenge += trade.Volume;
                }
                else
                {
                    _ltqPreis = eimer;
                    _ltqMenge = trade.Volume;
                }

                _letzterKurs = trade.Price;
                // The colour follows only the most recent trade's direction, even when the volume
                // is a sum of several trades.
                _ltqRichtung = trade.Direction;
            }

            // Called outside the lock, so the redraw request does not hold up other trade
            // callbacks.
            Neuzeichnen();
        }

        /// <summary>
        /// Shared throttle timestamp; MinValue lets the first request pass.
        /// </summary>
        private DateTime _letztesNeuzeichnen = DateTime.MinValue;

        // Book-Änderung: neu zeichnen, aber höchstens alle 120 ms.
        protected override void MarketDepthChanged(MarketDataArg depth)
        {
            Neuzeichnen();
        }

        private void Neuzeichnen()
        {
            var jetzt = DateTime.UtcNow;
            // Example: a request 80 ms after the last accepted one is dropped, and nothing redraws
            // until the next event at 120 ms or later.
            if ((jetzt - _letztesNeuzeichnen).TotalMilliseconds < 120)
                return;

            // The timestamp is not advanced here, so the next event retries at once.
            if (ChartInfo?.PriceChartContainer == null)
                return;

            _letztesNeuzeichnen = jetzt;
            RedrawChart(new RedrawArg(ChartInfo.PriceChartContainer.Region));
        }

        /// <summary>
        /// Floors a price down to a multiple of the step. The step falls back to the tick size,
        /// then to 1, when Stufe is not positive. Example: step 0.25, price 101.7 gives
        /// floor(406.8) = 406, so 101.5.
        /// </summary>
        private decimal Eimer(decimal preis)
        {
            var stufe = Stufe > 0.0m
                ? Stufe
                : (InstrumentInfo?.TickSize ?? 1m);

            return Math.Floor(preis / stufe) * stufe;
        }

        // Ohne Nachkommastellen als ganze Zahlen. Kleine Mengen zeigen dann eine Nachkommastelle,
        // damit Mengen wie 0.1 nicht zu 0 runden.
        private string Menge(decimal v)
        {
            var stellen = Math.Max(0, Math.Min(4, Stellen));
            // Example: 0.37 gives "0.4", while 1.37 with Stellen 0 gives "1".
            if (stellen == 0 && v > 0m && v < 1m)
                return v.ToString("0.0", CultureInfo.InvariantCulture);
            return v.ToString(stellen == 0 ? "0" : "0." + new string('0', stellen),
                              CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Linear blend per channel with full opacity; t = 0 yields a and t = 1 yields b. Example:
        /// red 28 to 19 at t = 0.5 gives 23.5, truncated to 23.
        /// </summary>
        private static Color Mischen(Color a, Color b, double t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        // ------------------------------ Rendern -------------------------------
        protected override void OnRender(RenderContext ctx, DrawingLayouts layout)
        {
            var chart = ChartInfo?.PriceChartContainer;
            if (chart == null)
                return;

            var region = chart.Region;

            List<MarketDataArg> snapshot;
            decimal ltqPreis, ltqMenge, kurs;
            TradeDirection ltqRichtung;
            // Everything drawing needs is copied in one locked block so that the render works on
            // one consistent state.
            lock (_lock)
            {
                // A missing provider or snapshot becomes an empty list, and only the ladder frame
                // is drawn.
                snapshot = MarketDepthInfo?.GetMarketDepthSnapshot()?.ToList()
                           ?? new List<MarketDataArg>();
                ltqPreis = _ltqPreis;
                ltqMenge = _ltqMenge;
                kurs = _letzterKurs;
                ltqRichtung = _ltqRichtung;
            }

            // Before any trade, the close of the candle at CurrentBar - 1 centres the ladder.
            if (kurs <= 0m && CurrentBar > 0)
                kurs = GetCandle(CurrentBar - 1).Close;

            // With no usable price, nothing is drawn.
            if (kurs <= 0m)
                return;

            // Volumen je Preisstufe
            var bids = new Dictionary<decimal, decimal>();
            var asks = new Dictionary<decimal, decimal>();
            foreach (var tick in snapshot)
            {
                // Levels with zero or negative volume are skipped.
                if (tick.Volume <= 0)
                    continue;

                // Only Bid and Ask entries are counted; other data types are ignored.
                var dict = tick.DataType == MarketDataType.Bid ? bids
                         : tick.DataType == MarketDataType.Ask ? asks
                         : null;
                if (dict == null)
                    continue;

                var eimer = Eimer(tick.Price);
                // Several book levels that fall into one bucket are summed.
                dict[eimer] = dict.TryGetValue(eimer, out var alt) ? alt + tick.Volume : tick.Volume;
            }

            // Die N dem Kurs nächsten Stufen je Seite
            if (StufenJeSeite > 0)
            {
                // Keeps the highest bid buckets and the lowest ask buckets, which are the ones
                // nearest the spread.
                bids = bids.OrderByDescending(x => x.Key).Take(StufenJeSeite).ToDictionary(x => x.Key, x => x.Value);
                asks = asks.OrderBy(x => x.Key).Take(StufenJeSeite).ToDictionary(x => x.Key, x => x.Value);
            }

            // Must match the step used in Eimer, or row prices would miss the bucket keys.
            var stufe = Stufe > 0.0m
                ? Stufe
                : (InstrumentInfo?.TickSize ?? 1m);

            var zeilenHoehe = Math.Max(14, Hoehe);
            var anzahl = Math.Max(5, Zeilen);

            // Eine Kopfzeile, damit die Spalten benannt sind
            var kopf = zeilenHoehe + 6;
            // Example: height 500, row 22, header 28 gives (500 - 28) / 22 = 21 rows, so min(31,
            // 21) = 21.
            anzahl = Math.Min(anzahl, Math.Max(5, (region.Height - kopf) / zeilenHoehe));
            // An odd count gives the centre row an equal number of rows above and below; 20 would
            // become 19.
            if (anzahl % 2 == 0)
                anzahl--;

            var font = new RenderFont("Consolas", Math.Max(7, Schrift), FontStyle.Bold);
            var fKopf = new RenderFont("Consolas", Math.Max(7, Schrift), FontStyle.Bold);

            // Example at row height 22: Work 52, Bids 70, Price 92, Asks 70, LTQ 66, so the ladder
            // is 350 px wide.
            var workBreit = WorkZeigen ? (int)(zeilenHoehe * 2.4) : 0;
            var bidBreit = (int)(zeilenHoehe * 3.2);
            var preisBreit = (int)(zeilenHoehe * 4.2);
            var askBreit = (int)(zeilenHoehe * 3.2);
            var ltqBreit = (int)(zeilenHoehe * 3.0);

            var gesamt = workBreit + bidBreit + preisBreit + askBreit + ltqBreit;
            var rx = region.Right - gesamt - Math.Max(0, AbstandRechts);
            var hoeheGes = kopf + anzahl * zeilenHoehe;
            // Vertically centred; if the ladder is taller than the region, it starts at the
            // region's top.
            var y0 = region.Top + Math.Max(0, (region.Height - hoeheGes) / 2);

            // Kopfzeile: Text mittig in der Spalte
            void Kopf(string text, int x, int breit, Color farbe)
            {
                var groesse = ctx.MeasureString(text, fKopf);
                ctx.DrawString(text, fKopf, farbe,
                               x + (breit - groesse.Width) / 2,
                               y0 + (kopf - groesse.Height) / 2);
            }

            // Columns are laid out left to right; with Work hidden its width is 0, so Bids starts
            // at rx.
            var x_Work = rx;
            var x_Bids = x_Work + workBreit;
            var x_Price = x_Bids + bidBreit;
            var x_Asks = x_Price + preisBreit;
            var x_Ltq = x_Asks + askBreit;

            // The full background is filled first, then the header tints, because later fills
            // paint over earlier ones.
            ctx.FillRectangle(Hintergrund, new Rectangle(rx, y0, gesamt, hoeheGes));
            ctx.FillRectangle(KopfBidFeld, new Rectangle(x_Bids, y0, bidBreit, kopf));
            ctx.FillRectangle(KopfAskFeld, new Rectangle(x_Asks, y0, askBreit, kopf));

            if (WorkZeigen)
                Kopf("Work", x_Work, workBreit, KopfText);
            Kopf("Bids", x_Bids, bidBreit, KopfBid);
            Kopf("Price", x_Price, preisBreit, KopfText);
            Kopf("Asks", x_Asks, askBreit, KopfAsk);
            Kopf("LTQ", x_Ltq, ltqBreit, KopfText);

            // The centre row shows the bucket of the last price.
            var mitteEimer = Eimer(kurs);
            var mitte = anzahl / 2;

            for (var zeile = 0; zeile < anzahl; zeile++)
            {
                // Prices fall downward: with 21 rows, row 0 is 10 steps above the centre and row
                // 20 is 10 steps below.
                var preis = mitteEimer + (mitte - zeile) * stufe;
                var y = y0 + kopf + zeile * zeilenHoehe;

                // Spalten: Verlauf je Seite von oben nach unten
                var t = anzahl > 1 ? (double)zeile / (anzahl - 1) : 0.0;
                if (WorkZeigen)
                    ctx.FillRectangle(WorkSpalte, new Rectangle(x_Work, y, workBreit, zeilenHoehe));
                ctx.FillRectangle(Mischen(BidOben, BidUnten, t), new Rectangle(x_Bids, y, bidBreit, zeilenHoehe));
                ctx.FillRectangle(PreisSpalte, new Rectangle(x_Price, y, preisBreit, zeilenHoehe));
                ctx.FillRectangle(Mischen(AskOben, AskUnten, t), new Rectangle(x_Asks, y, askBreit, zeilenHoehe));
                ctx.FillRectangle(Hintergrund, new Rectangle(x_Ltq, y, ltqBreit, zeilenHoehe));

                // Preis
                var preisText = ChartInfo.GetPriceString(preis);
                var pg = ctx.MeasureString(preisText, font);
                ctx.DrawString(preisText, font, PreisText,
                               x_Price + (preisBreit - pg.Width) / 2,
                               y + (zeilenHoehe - pg.Height) / 2);

                // Bid: Volumen rechtsbündig an der Preisspalte
                if (bids.TryGetValue(preis, out var bidMenge))
                {
                    ctx.FillRectangle(BidZelle, new Rectangle(x_Bids + 1, y + 1, bidBreit - 2, zeilenHoehe - 2));
                    var t1 = Menge(bidMenge);
                    var s1 = ctx.MeasureString(t1, font);
                    ctx.DrawString(t1, font, Color.White,
                                   x_Bids + bidBreit - s1.Width - 6,
                                   y + (zeilenHoehe - s1.Height) / 2);
                }

                // Ask: Volumen linksbündig an der Preisspalte
                if (asks.TryGetValue(preis, out var askMenge))
                {
                    ctx.FillRectangle(AskZelle, new Rectangle(x_Asks + 1, y + 1, askBreit - 2, zeilenHoehe - 2));
                    var t2 = Menge(askMenge);
                    var s2 = ctx.MeasureString(t2, font);
                    ctx.DrawString(t2, font, Color.White,
                                   x_Asks + 6,
                                   y + (zeilenHoehe - s2.Height) / 2);
                }

                // LTQ (eingefroren, farbig je Richtung)
                if (ltqMenge > 0m && preis == ltqPreis)
                {
                    // White when colouring is off or the direction is Between, otherwise green for
                    // Buy and red for anything else.
                    var fuell = !LtqFarbig || ltqRichtung == TradeDirection.Between
                        ? LtqZelle
                        : ltqRichtung == TradeDirection.Buy ? LtqKauf : LtqVerkauf;
                    ctx.FillRectangle(fuell, new Rectangle(x_Ltq + 1, y + 1, ltqBreit - 2, zeilenHoehe - 2));
                    var t3 = Menge(ltqMenge);
                    var s3 = ctx.MeasureString(t3, font);
                    ctx.DrawString(t3, font, fuell == LtqZelle ? Color.Black : Color.White,
                                   x_Ltq + (ltqBreit - s3.Width) / 2,
                                   y + (zeilenHoehe - s3.Height) / 2);
                }

                // feine Zeilentrennung
                ctx.FillRectangle(Raster, new Rectangle(rx, y + zeilenHoehe - 1, gesamt, 1));
            }
        }
    }
}
