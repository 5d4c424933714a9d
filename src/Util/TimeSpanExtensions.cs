/*
 * Formats a TimeSpan as a player clock: 75 seconds becomes "1:15" and 1 h 2 min 5 s becomes
 * "1:02:05", with "-" in front for remaining time.
 */
using System;
using System.Globalization;

namespace Selbevio.Util
{
	public static class TimeSpanExtensions
	{
		public static string ToPlayerString (this TimeSpan time, bool isRemainingTime = false)
		{
		    // See http://msdn.microsoft.com/en-us/library/8kb3ddd4.aspx to understand time span format strings.
			string format = time.Hours > 0 ? "h\\:mm\\:ss" : "m\\:ss";
			string result = time.ToString(format, CultureInfo.CurrentCulture);

			return !isRemainingTime ? result : "-" + result;
		}
	}
}
