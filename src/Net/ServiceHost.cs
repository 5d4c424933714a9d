using System;

namespace Selbevio.Net
{
	// The service hosts written in the code are the production ones. When the intro screen's server choice
	// (Session.UseDevServer, Session.LocalDevServerBaseUri, e.g. "localhost:8000") is set, every request
	// goes to that server instead, over plain http, with the same path and query.
	public static class ServiceHost
	{
		public static Uri Follow (Uri uri)
		{
			if (uri == null || Session.Implementation == null || !Session.UseDevServer) {
				return uri;
			}

			var server = Session.LocalDevServerBaseUri;
			if (String.IsNullOrEmpty (server)) {
				server = Secret.SelbevioSecretService.default_dev_server;
			}

			var dev = new Uri (server.Contains ("://") ? server : "http://" + server);
			var builder = new UriBuilder (uri) {
				Scheme = dev.Scheme,
				Host = dev.Host,
				Port = dev.Port
			};
			return builder.Uri;
		}
	}
}
