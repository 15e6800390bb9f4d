// Ersatz für die Anfragen der Teile an Nasdaq (wird in der Aufgabe zu Nasdaq ausgefüllt).
using System.Collections.Specialized;

namespace EvdeTix.Server
{
    public static class Nasdaq
    {
        public static Antwort Antworten(string pfad, NameValueCollection p, Server s) => null;
    }
}
