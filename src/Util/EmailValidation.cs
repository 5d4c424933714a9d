using System.Text.RegularExpressions;

namespace Selbevio.Util
{
    public static class EmailValidation
    {
        // name@domain.tld: no spaces, one '@', a dot in the domain with text on both sides
        static readonly Regex email_regex = new Regex (@"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+\z");

        /// <summary>
        /// Whether the text typed in a sign-up e-mail field looks like an e-mail address.
        /// </summary>
        public static bool IsValid (string email)
        {
            // The null check comes first because Regex.IsMatch throws on null.
            return email != null && email_regex.IsMatch (email);
        }
    }
}
