/*
 * Gathers the brand, contact and link constants in one place. It adds two helpers: one fills the
 * [product_name], [company_name] and [website_url] placeholders in a string, and one resolves a
 * path against BaseUri.
 */
using System;

using Vernacular;

namespace Selbevio
{
    public static class Partner
    {
        public const string Id = "BrightwaveSelbevio";

        public const string Brand                  = "Brightwave";
        public const string ProductName            = "Brightwave Selbevio";
        public const string CompanyName            = "Selbevio Music (Brazil) Ltda";
        public const string DisplayDomainName      = "brightwave.example";
        public const string UserAgentIdentifier    = "brand:brightwave";
        public const string SupportEmail           = "suporte@brightwave.example";
        public const string MailingAddress         = "Selbevio, Inc. P.O. Box 100, Springfield";

        public static readonly Uri BaseUri         = new Uri("http://www.brightwave.example");
        public static readonly Uri HelpUri         = new Uri("http://help.selbevio.example");

        /// <summary>
        /// The catalog translates this once, when the type is first initialized, so a later
        /// language change does not update it.
        /// </summary>
        public static readonly string CopyrightMessage = Catalog.GetString("Copyright © 2012 Selbevio Music (Brazil) Ltda.");

        /// <summary>
        /// Each placeholder is replaced everywhere it occurs; a null str throws at the first
        /// Replace.
        /// </summary>
        public static string GetBrandedString(string str)
        {
            return str.Replace("[product_name]", ProductName)
                .Replace("[company_name]", CompanyName)
                .Replace("[website_url]", DisplayDomainName);
        }

        /// <summary>
        /// Standard Uri resolution applies: a path starting with "/" replaces any path on the base,
        /// and one without is resolved relative to it.
        /// </summary>
        public static Uri GetUri(string relativeUri)
        {
            return new Uri(BaseUri, relativeUri);
        }
    }
}
