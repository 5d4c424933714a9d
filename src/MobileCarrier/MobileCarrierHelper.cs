/*
 * Exposes the carrier name and carrier type as static properties that forward to the current
 * MobileCarrierHelperBase implementation.
 */
using Hyena;

namespace Selbevio.MobileCarrier
{
    public class MobileCarrierHelper : ImplementationContainer<MobileCarrierHelperBase>
    {
        public static string CarrierName
        {
            get { return Implementation.CarrierName; }
        }

        public static MobileCarrierType MobileCarrierType
        {
            get { return Implementation.MobileCarrierType; }
        }
    }
}
