using System.Linq;
using EvdeTix.MarketProfile;
using Xunit;
using static EvdeTixTests.Hilfen;

namespace EvdeTixTests
{
    public class MarketProfileTests
    {
        [Fact]
        public void Platzhalter()
        {
            var host = Laden(new MarketProfile(), new[] { K(Tag.AddHours(14), 100, 101, 99, 100), K(Tag.AddHours(14.5), 100, 102, 100, 101) });
            Assert.Contains(host.Zeichnen().Texte(), t => t.StartsWith("Market Profile"));
        }
    }
}
