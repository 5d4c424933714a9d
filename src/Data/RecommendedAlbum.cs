/*
 * Model pairing an Album with an Artist held as SimilarToArtist. Each instance gets a new GUID
 * string as its key, and the setters raise change notifications only when the reference actually
 * changes.
 */
using System;
using Hyena;
using Selbevio.Net;
using Selbevio.Data.Models;

namespace Selbevio.Data {
	public sealed class RecommendedAlbum : ObjectModel {

		public RecommendedAlbum () : base (Guid.NewGuid ().ToString ())
		{
		}

		Album album;
		public Album Album {
			get { return album; }
			set {
				if (album != value) {
					album = value;
					NotifyPropertyChanged ("Album");
				}
			}
		}

		Artist similar_to_artist;
		public Artist SimilarToArtist {
			get { return similar_to_artist; }
			set {
				if (similar_to_artist != value) {
					similar_to_artist = value;
					NotifyPropertyChanged ("SimilarToArtist");
				}
			}
		}
	}
}
