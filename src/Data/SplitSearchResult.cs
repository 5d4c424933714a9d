/*
 * Holds search results split by model type, with a count and a list for each of Artist, Album,
 * Track, Playlist and User. All of them are created up front, so lookups for these five types
 * always find an entry. Top holds a single type that callers set.
 */
using System;
using System.Collections.Generic;

using Selbevio.Net;
using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.Data {
	public class SplitSearchResult {

		public readonly IDictionary<Type, long> Counts = new Dictionary<Type, long> (5) {
			{ typeof (Artist), 0 },
			{ typeof (Album), 0 },
			{ typeof (Track), 0 },
			{ typeof (Playlist), 0 },
			{ typeof (User), 0 }
		};

		public readonly IDictionary<Type, ListModel<ObjectModel>> Groups = new Dictionary<Type, ListModel<ObjectModel>> (5) {
			{ typeof (Artist), new ListModel<ObjectModel> () },
			{ typeof (Album), new ListModel<ObjectModel> () },
			{ typeof (Track), new ListModel<ObjectModel> () },
			{ typeof (Playlist), new ListModel<ObjectModel> () },
			{ typeof (User), new ListModel<ObjectModel> () }
		};

		public SplitSearchResult ()
		{
		}

		public Type Top {
			get;
			set;
		}
	}
}
