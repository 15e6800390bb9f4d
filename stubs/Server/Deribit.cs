// Ersatz für die Anfragen der Teile an Deribit (wird in der Aufgabe zu Deribit ausgefüllt).
using System.Collections.Specialized;

namespace EvdeTix.Server
{
    public static class Deribit
    {
        public static Antwort Antworten(string pfad, NameValueCollection p, Server s) => null;
    }
}
