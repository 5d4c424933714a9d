using System;
using System.Text.RegularExpressions;

namespace Selbevio.Util
{
    public class UrlSanitizer
    {
        public static string Sanitize(string url)
        {
            // trailing slashes are needed for Url.RelativeTo to parse the top level domain correctly
            if(!url.EndsWith("/")) {
                url = url + "/";
            }

			// The already existing regex assumes web resource URIs, whilst the app launcher does not.
			// Therefore, we'll need to strip away (http|https|selbevio):// in this case before handling the
			// URI in a normal way.
			url = Regex.Replace(url, @"^(http|https|selbevio)://(.*/)?(people|artist|change-subscription|accounts|register|x|a)/", "/$3/");

            //Remove fragment-id, if any, thus making sure the path may be used as hash parameter in the redirected url.
			url = url.Substring(url.IndexOf('#')+1);

            // Only the text after the first '#' is kept; with no '#', IndexOf returns -1 and the
            // string is unchanged.
            return url;
        }
    }
}
