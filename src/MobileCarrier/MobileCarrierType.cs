using Selbevio.Core.Extensions;

namespace Selbevio.MobileCarrier
{
    // The mapped values are compared with the upper-cased carrier names (MobileCarrierHelperBase)
    public enum MobileCarrierType
    {
        // MobileCarrierHelperBase detects the carrier again while its field holds the default value
        None = 0,

        /// <summary>
        /// Keep these upper case, since the Syrafen and Koodo checks compare them unchanged with
        /// upper-cased strings.
        /// </summary>
        [MappedValue ("SYRAFEN")]
        Syrafen,

        [MappedValue ("KOODO")]
        Koodo
    }
}
