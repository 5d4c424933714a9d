/*
 * Holds one track's playback details: its key, track, URI, encrypted playback key with version,
 * stream type and error flags, all as unchecked auto-properties.
 */
using System;

using Selbevio.Data;

namespace Selbevio.Player
{
	public class TrackPlaybackInfo
	{
		public ObjectKey TrackKey {
			get; set;
		}

		public Track Track {
			get; set;
		}

		public Uri TrackUri {
			get; set;
		}

		public byte [] EncryptedPlaybackKey {
			get; set;
		}
		
		public long PlaybackKeyVersion {
			get; set;
		}
		
		public bool IsManualPlay {
			get; set;
		}

		public string StreamType {
			get; set;
		}

		public TrackPlaybackInfoError Error {
			get; set;
		}

		public bool IsOfflineStreamable {
			get;
			set;
		}
	}

	/// <summary>
	/// Carries no message or data of its own.
	/// </summary>
	class UnstreamableException : Exception
	{
		public UnstreamableException ()
		{
		}
	}
}
