using System.Collections.Generic;

using Selbevio.Data;

namespace Selbevio.Player
{
	// What SelbevioPlayerBackend.LoadSource sequences: the tracks of a source and the one to start with
	// (a SourceLoadRequestMessage from the frontend, or the saved player state)
	public interface ISourceLoadRequest
	{
		ObjectKey SourceKey { get; }
		IEnumerable<PlaybackKey> TrackKeys { get; }
		/// <summary>
		/// An index into TrackKeys; restored state takes it from the saved current key's
		/// SequencerIndex.
		/// </summary>
		int TrackIndex { get; }
		bool IsManualPlay { get; }
	}
}
