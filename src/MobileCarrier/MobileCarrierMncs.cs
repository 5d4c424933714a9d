/*
 * Holds a fixed, single-entry string list under the Syrafen name.
 */
namespace Selbevio.MobileCarrier
{
	public static class MobileCarrierMncs
	{
		public static readonly string[] SyrafenList =
			new string [] {
				"220"
			};
	}
}
