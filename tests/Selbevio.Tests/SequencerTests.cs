/*
 * Drives a Sequencer over small generated track lists and checks which track it reports as current
 * and next after each Advance call, and which SequencerResponse each call returns. Every test
 * builds keys with Keys and hands them to Sequenced, which sets shuffle and repeat before the
 * first Sequence call. Some tests change Shuffle or Repeat afterwards to check how the sequencer
 * reacts mid-play. Advance takes either a SequenceDirection or a list index, and indexes always
 * refer to the unshuffled list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevio.Data;
using Selbevio.Player;
using Xunit;

namespace Selbevio.Tests
{
    public class SequencerTests
    {
        // Tracks t0..t(count-1) at their list positions; the indexes in unplayable cannot stream
        static List<PlaybackKey> Keys (int count, params int [] unplayable)
        {
            // Each key is named "t" plus its position and also gets that position as its second
            // argument. Later tests compare SequencerIndex with list positions, so the two must
            // agree.
            return Enumerable.Range (0, count)
                .Select (i => new PlaybackKey (new ObjectKey ("t" + i), i, !unplayable.Contains (i)))
                .ToList ();
        }

        static Sequencer Sequenced (List<PlaybackKey> keys, int index, bool shuffle = false, RepeatMode repeat = RepeatMode.None)
        {
            // Shuffle and Repeat are set before Sequence runs, so the first sequencing already
            // honours them.
            var sequencer = new Sequencer () { Shuffle = shuffle, Repeat = repeat };
            sequencer.Sequence (keys, index);
            return sequencer;
        }

        [Fact]
        public void PlaysInOrderFromTheChosenTrackToTheEndOfTheSource ()
        {
            var keys = Keys (3);
            var sequencer = Sequenced (keys, 1);
            Assert.Equal (keys [1], sequencer.CurrentTrackKey);
            Assert.Equal (keys [2], sequencer.NextTrackKey);

            // From t1, Previous moves back to t0; Advance (2) then jumps straight to list index 2
            // rather than stepping.
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (SequenceDirection.Previous));
            Assert.Equal (keys [0], sequencer.CurrentTrackKey);
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (2));
            Assert.Equal (keys [2], sequencer.CurrentTrackKey);
            // t2 is the last track and repeat is off, so stepping on reports EndOfSource instead
            // of wrapping.
            Assert.Equal (SequencerResponse.EndOfSource, sequencer.Advance (SequenceDirection.Next));
            // Index 3 lies outside a three-track list, so the jump is refused.
            Assert.Equal (SequencerResponse.Undisptachable, sequencer.Advance (3));
        }

        [Fact]
        public void AnEmptyListOrAStartPastItsEndSequencesToNoTrack ()
        {
            Assert.Equal (PlaybackKey.Empty, Sequenced (Keys (0), 0).CurrentTrackKey);
            // With three tracks, start index 3 is one past the end, just as 0 is for the empty
            // list.
            Assert.Equal (PlaybackKey.Empty, Sequenced (Keys (3), 3).CurrentTrackKey);
        }

        [Fact]
        public void SkipsTracksThatCannotStream ()
        {
            // Only t0 and t3 can stream here.
            var keys = Keys (5, 1, 2, 4);
            var sequencer = Sequenced (keys, 1);
            // Starting at t1 skips forward over t1 and t2 to the first track that can stream.
            Assert.Equal (keys [3], sequencer.CurrentTrackKey);

            // Previous from t3 passes over t2 and t1 to t0.
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (SequenceDirection.Previous));
            Assert.Equal (keys [0], sequencer.CurrentTrackKey);
            Assert.Equal (keys [3], sequencer.NextTrackKey);
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (SequenceDirection.Next));
            Assert.Equal (keys [3], sequencer.CurrentTrackKey);
            // t4 cannot stream and nothing follows it, so there is no next track after t3.
            Assert.Equal (SequencerResponse.EndOfSource, sequencer.Advance (SequenceDirection.Next));
        }

        [Fact]
        public void ShufflePlaysTheChosenTrackFirstThenEveryOtherOnce ()
        {
            var keys = Keys (10);
            var sequencer = Sequenced (keys, 6, shuffle: true);
            Assert.Equal (keys [6], sequencer.CurrentTrackKey);

            var played = new List<PlaybackKey> { sequencer.CurrentTrackKey };
            // Collects tracks until Advance stops answering Advanced, which ends the shuffled
            // pass.
            while (sequencer.Advance (SequenceDirection.Next) == SequencerResponse.Advanced) {
                played.Add (sequencer.CurrentTrackKey);
            }
            // Sorting both sides by SequencerIndex makes the comparison ignore shuffle order, so
            // it fails on any missing or repeated track.
            Assert.Equal (keys.OrderBy (k => k.SequencerIndex), played.OrderBy (k => k.SequencerIndex));
            // the sequencer still lists the tracks in their order
            Assert.Equal (keys, sequencer.ToList ());
        }

        [Fact]
        public void TurningShuffleOffContinuesInOrderAfterTheCurrentTrack ()
        {
            var keys = Keys (10);
            var sequencer = Sequenced (keys, 6, shuffle: true);
            // Moves to some shuffled track other than t6, which is then kept as current.
            sequencer.Advance (SequenceDirection.Next);
            var current = sequencer.CurrentTrackKey;

            sequencer.Shuffle = false;
            Assert.Equal (current, sequencer.CurrentTrackKey);
            Assert.Equal (current.SequencerIndex, sequencer.CurrentIndex);
            // When the shuffled track is t9, no later track in list order exists to check.
            if (current.SequencerIndex < 9) {
                Assert.Equal (keys [current.SequencerIndex + 1], sequencer.NextTrackKey);
            }
        }

        [Fact]
        public void RepeatOneStaysOnTheTrack ()
        {
            var keys = Keys (3);
            var sequencer = Sequenced (keys, 1, repeat: RepeatMode.One);
            // With RepeatOne the next track is the current one, so advancing reports NoChange
            // rather than Advanced.
            Assert.Equal (keys [1], sequencer.NextTrackKey);
            Assert.Equal (SequencerResponse.NoChange, sequencer.Advance (SequenceDirection.Next));
            Assert.Equal (keys [1], sequencer.CurrentTrackKey);
        }

        [Fact]
        public void RepeatAllStartsAgainAfterTheLastTrack ()
        {
            var keys = Keys (3);
            var sequencer = Sequenced (keys, 2);
            // Repeat is switched on after sequencing, while the last track is already current.
            sequencer.Repeat = RepeatMode.All;
            // From t2, Next wraps to t0 and the sequence continues with t0, then t1.
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (SequenceDirection.Next));
            Assert.Equal (keys [0], sequencer.CurrentTrackKey);
            Assert.Equal (keys [1], sequencer.NextTrackKey);
        }

        [Fact]
        public void CurrentDirectionStaysOnTheTrackToRestartIt ()
        {
            var keys = Keys (3);
            var sequencer = Sequenced (keys, 2);
            // SkipPrevious past 2 s: NoChange makes the backend play the current track again
            Assert.Equal (SequencerResponse.NoChange, sequencer.Advance (SequenceDirection.Current));
            Assert.Equal (keys [2], sequencer.CurrentTrackKey);
        }

        [Fact]
        public void ChoosingATrackWhileShuffledPlaysThatTrack ()
        {
            var keys = Keys (10);
            var sequencer = Sequenced (keys, 6);
            sequencer.Shuffle = true;
            // Turning shuffle on puts the current track, t6, at position 0 of the shuffled order.
            Assert.Equal (0, sequencer.CurrentIndex);

            // the list shows the tracks in order: index 0 is t0, not the shuffled list's first (t6)
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (0));
            Assert.Equal (keys [0], sequencer.CurrentTrackKey);
            // t0 is already playing, so choosing it again changes nothing.
            Assert.Equal (SequencerResponse.NoChange, sequencer.Advance (0));
        }

        [Fact]
        public void RepeatAllStartsAgainAtTheFirstTrackThatCanStream ()
        {
            // t0 and t1 cannot stream, so only t2 and t3 can play.
            var keys = Keys (4, 0, 1);
            var sequencer = Sequenced (keys, 3, repeat: RepeatMode.All);
            // Wrapping from t3 passes over t0 and t1 and lands on t2.
            Assert.Equal (SequencerResponse.Advanced, sequencer.Advance (SequenceDirection.Next));
            Assert.Equal (keys [2], sequencer.CurrentTrackKey);
        }
    }
}
