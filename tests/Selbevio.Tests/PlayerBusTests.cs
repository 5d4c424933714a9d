using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selbevio.Data;
using Selbevio.Ipc;
using Selbevio.Player;
using Selbevio.Player.Ipc;
using Xunit;

namespace Selbevio.Tests
{
    // The two ends of the player bus in one process, as the app joins them. The backend end answers the commands
    // as SelbevioPlayerBackend does (the real backend needs a whole Session): it applies them to a Sequencer and
    // sends the SequencerAdvancedMessage.
    public class PlayerBusTests : IDisposable
    {
        readonly SelbevioPlayerFrontendMessageBus frontend = new SelbevioPlayerFrontendMessageBus ();
        readonly SelbevioPlayerBackendMessageBus backend = new SelbevioPlayerBackendMessageBus ();

        public void Dispose ()
        {
            frontend.Dispose ();
            backend.Dispose ();
        }

        [Fact]
        public void PlayerCommandsAreAnsweredWithTheSequencerAdvance ()
        {
            var keys = new List<PlaybackKey> { new PlaybackKey ("t0", 0), new PlaybackKey ("t1", 1) };
            var sequencer = new Sequencer ();
            sequencer.Sequence (keys, 1);

            backend.MessagesAvailable += (sender, args) => {
                foreach (var command in args.OfType<PlayerCommandMessage> ()) {
                    if (command.Command == PlayerCommand.SetRepeatMode) {
                        sequencer.Repeat = (RepeatMode)command.Value;
                    } else if (command.Command == PlayerCommand.SkipNext) {
                        var response = sequencer.Advance (SequenceDirection.Next);
                        backend.Send (new SequencerAdvancedMessage () {
                            Response = response,
                            CurrentTrackKey = sequencer.CurrentTrackKey
                        });
                    }
                }
            };

            SequencerAdvancedMessage answer = null;
            var answered = new ManualResetEventSlim ();
            frontend.MessagesAvailable += (sender, args) => {
                answer = args.OfType<SequencerAdvancedMessage> ().FirstOrDefault () ?? answer;
                if (answer != null) {
                    answered.Set ();
                }
            };

            frontend.Start ();
            backend.Start ();
            frontend.Send (
                new PlayerCommandMessage () { Command = PlayerCommand.SetRepeatMode, Value = (int)RepeatMode.All },
                new PlayerCommandMessage () { Command = PlayerCommand.SkipNext });

            Assert.True (answered.Wait (TimeSpan.FromSeconds (20)), "no answer from the backend end");
            Assert.Equal ("Backend", answer.OwnerName);
            Assert.Equal (SequencerResponse.Advanced, answer.Response);
            Assert.Equal (keys [0], answer.CurrentTrackKey);
        }
    }
}
