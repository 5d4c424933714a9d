using System;
using System.Globalization;

using Selbevio;

namespace Vernacular
{
	// The app has one language, English, so a message is its own translation. The comment is for translators
	// only. Each message goes through Partner.GetBrandedString, which puts in the brand for [product_name],
	// [company_name] and [website_url].
	public static class Catalog
	{
		public static string GetString (string message, string comment = null)
		{
			return Partner.GetBrandedString (message);
		}

		public static string GetPluralString (string singular, string plural, int n, string comment = null)
		{
			// Follows English plural rules only: n == 1 takes singular, and every other n,
			// including 0 and -1, takes plural.
			return Partner.GetBrandedString (n == 1 ? singular : plural);
		}

		// English has one form of a message for every gender
		public static string GetGenderString (LanguageGender gender, string message, string comment = null)
		{
			return Partner.GetBrandedString (message);
		}

		public static string Format (string format, params object [] args)
		{
			// The format is not branded here, so pass it through GetString first. CurrentCulture
			// makes numbers and dates follow the device locale.
			return String.Format (CultureInfo.CurrentCulture, format, args);
		}
	}
}
