using System;
using System.Globalization;
using Selbevio.Localization;
using Vernacular;
using Xunit;

namespace Selbevio.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void PluralFormFollowsTheCount ()
        {
            Assert.Equal ("{0} song", Catalog.GetPluralString ("{0} song", "{0} songs", 1, "{0} is the number of songs"));
            Assert.Equal ("{0} songs", Catalog.GetPluralString ("{0} song", "{0} songs", 0));
            Assert.Equal ("{0} songs", Catalog.GetPluralString ("{0} song", "{0} songs", 2));
            Assert.Equal ("{0} songs", Catalog.GetPluralString ("{0} song", "{0} songs", -1));
        }

        [Fact]
        public void GenderStringIsTheMessageNeverItsComment ()
        {
            foreach (LanguageGender gender in Enum.GetValues (typeof (LanguageGender))) {
                Assert.Equal ("{0}'s History", Catalog.GetGenderString (gender, "{0}'s History", "{0} is the name of a user"));
                Assert.Equal ("Your queue is empty.", Catalog.GetGenderString (gender, "Your queue is empty."));
            }
        }

        [Fact]
        public void MessagesCarryTheBrandAndFormatInTheCurrentCulture ()
        {
            Assert.Equal ("Get " + Partner.ProductName + " Unlimited Subscription",
                Catalog.GetString ("Get [product_name] Unlimited Subscription"));
            Assert.Equal ("Visit " + Partner.DisplayDomainName, Catalog.GetString ("Visit [website_url]", "a comment"));

            var culture = CultureInfo.CurrentCulture;
            try {
                CultureInfo.CurrentCulture = new CultureInfo ("pt-BR");
                Assert.Equal ("1.234,5 - Mar", Catalog.Format ("{0:N1} - {1}", 1234.5, "Mar"));
                CultureInfo.CurrentCulture = new CultureInfo ("en-US");
                Assert.Equal ("1 song", SelbevioCatalog.GetSongCountString (1));
                Assert.Equal ("1,234 songs", SelbevioCatalog.GetSongCountString (1234));
            } finally {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
