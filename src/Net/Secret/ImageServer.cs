/*
 * Rewrites an image URI to point at the image-resizing server, asking for a given width, height
 * and optional corner radius. When either side is above 200, it first swaps the 200-pixel square
 * file name for the 600-pixel one, except on artist paths. A URI with a query keeps that query
 * minus any old w and h values. A URI without a query has its original path moved into an m
 * parameter. The result is passed through ServiceHost.Follow.
 */
using System;
using System.Text.RegularExpressions;

namespace Selbevio.Net.Secret
{
    public static class ImageServer
    {
        static string SMALL_RES_FILENAME = "square-200.jpg";
        static string LARGE_RES_FILENAME = "square-600.jpg";

        static string IMAGE_SERVER_HOST = "img.media.example";
        static string IMAGE_SERVER_PATH = "/_is/";
        static string IMAGE_SERVER_SCHEME = "http://";

        static Regex WIDTH_HEIGHT_REGEX = new Regex (@"&[wh]=\d+");

        static string CornerParam (int cornerRadius)
        {
            return cornerRadius == 0 ? string.Empty : "&rc=" + cornerRadius;
        }

        public static Uri GetImageUri (Uri uri, int width, int height, int cornerRadius = 0)
        {
            var builder = new UriBuilder (uri);

            //map blob images to fullsize server
            if (width > 200 || height > 200) {
                if (!uri.AbsolutePath.Contains ("/artist/")) {
                    //images to large
                    if (builder.Query.Length > 0) {
                        builder.Query = builder.Query.TrimStart (new [] { '?' }).Replace (SMALL_RES_FILENAME, LARGE_RES_FILENAME);
                    } else {
                        builder.Path = builder.Path.Replace (SMALL_RES_FILENAME, LARGE_RES_FILENAME);
                    }
                }
            }

            builder.Scheme = IMAGE_SERVER_SCHEME;
            builder.Host = IMAGE_SERVER_HOST;
            if (builder.Query.Length > 0) {
                builder.Path = IMAGE_SERVER_PATH;
                builder.Query = WIDTH_HEIGHT_REGEX.Replace (builder.Query.TrimStart (new [] { '?' }), string.Empty) +
                    "&w=" + width + "&h=" + height + CornerParam (cornerRadius);
            } else {
                // The path is read into m before it is replaced. For example, "/a/square-200.jpg"
                // at 300×300 becomes the query "m=/a/square-600.jpg&w=300&h=300" on the path
                // "/_is/".
                builder.Query = "m=" + builder.Path + "&w=" + width + "&h=" + height + CornerParam (cornerRadius);
                builder.Path = IMAGE_SERVER_PATH;
            }

            return ServiceHost.Follow (builder.Uri);
        }
    }
}
