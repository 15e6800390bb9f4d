/*
 * Enumerates the market choices Automatisch, ES, NQ and Gold.
 */
namespace EvdeTix.GammaMaerkte {
    public enum MarktWahl {
        /// <summary>
        /// As the first member, this is the default value, zero.
        /// </summary>
        Automatisch,
        ES,
        NQ,
        Gold
    }
}
