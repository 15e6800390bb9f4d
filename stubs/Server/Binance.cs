// Ersatz für die Anfragen der Teile an Binance (wird in der Aufgabe zu Binance ausgefüllt).
using System.Collections.Specialized;

namespace EvdeTix.Server
{
    public static class Binance
    {
        public static Antwort Antworten(string pfad, NameValueCollection p, Server s) => null;
    }
}
