/*
 * Works out which MobileCarrierType the device's carrier is, from the carrier name, network name
 * and MCC/MNC that subclasses supply. The MobileCarrierType getter walks the enum values and asks
 * CompareCurrentCarrierNameTo whether the carrier name contains each value's mapped string. It
 * caches the first match in a field. A Syrafen-list MCC/MNC also counts as Syrafen unless the name
 * or network mentions Koodo.
 */
using System;
using System.Linq;
using Hyena;

namespace Selbevio.MobileCarrier
{
    public abstract class MobileCarrierHelperBase
    {
        /// <summary>
        /// Cached result; it is recomputed only while it holds None.
        /// </summary>
        private MobileCarrierType mobile_carrier_type;

        public abstract string CarrierName { get; }
        public abstract string CarrierNetworkName { get; }
        public abstract string CarrierMccMnc { get; }
        public abstract string DeviceImsi { get; }

        public MobileCarrierType MobileCarrierType
        {
            get
            {
                // An empty name resets the cache, so a later non-empty name triggers a fresh
                // search.
                if (string.IsNullOrEmpty(CarrierName))
                {
                    mobile_carrier_type = MobileCarrierType.None;
                    return mobile_carrier_type;
                }

                if (mobile_carrier_type == MobileCarrierType.None)
                {
                    // The first match in enum declaration order wins; each miss resets the field
                    // to None.
                    foreach (MobileCarrierType carrier in Enum.GetValues(typeof(MobileCarrierType)))
                    {
                        if (carrier != MobileCarrierType.None && CompareCurrentCarrierNameTo(carrier.ToMappedValue()))
                        {
                            mobile_carrier_type = carrier;
                            break;
                        }
                        else
                        {
                            mobile_carrier_type = MobileCarrierType.None;
                        }
                    }
                }

                return mobile_carrier_type;
            }
        }

        private bool CompareCurrentCarrierNameTo(string carrierName)
        {
            // Only the candidate is upper-cased, so CarrierName must already contain the
            // upper-case mapped text.
            if (CarrierName.Contains(carrierName.ToUpper()))
            {
                return true;
            }
            else if (carrierName.ToUpper() == MobileCarrierType.Syrafen.ToMappedValue() && IsTelusMccMnc)
            {
                // A Syrafen-list MCC/MNC still yields false when name plus network contain Koodo's
                // mapped value.
                if ((CarrierName + CarrierNetworkName).ToUpper().Contains(MobileCarrierType.Koodo.ToMappedValue()))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        protected bool IsTelusMccMnc
        {
            get
            {
                foreach (var mnc in MobileCarrierMncs.SyrafenList)
                {
                    // Prefixes each listed MNC with "302"; for example, "220" becomes "302220",
                    // which must equal CarrierMccMnc exactly.
                    if ("302" + mnc == CarrierMccMnc)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
