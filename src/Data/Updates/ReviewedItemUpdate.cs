/*
 * Update for a comment on a track, album, artist or playlist, holding the commented item and the
 * comment text. The item is loaded as a Source, so whichever concrete model its "type" names is
 * returned through the common base.
 */
using System;
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class ReviewedItemUpdate : Update
    {
        public ReviewedItemUpdate (JsonObject data) : base (data)
        {
            dynamic arg;

            if (data.TryGetValue ("reviewed_item", out arg)) {
                Item = ModelFactory.Load<Source> ((JsonObject)arg);
            }

            // When the lookup yields null, the null-conditional call skips Trim and Comment stays
            // null.
            Comment = data.GetValueOrFallback<string> (Comment, "comment")?.Trim ();
        }

        private Source item;

        public Source Item {
            get { return item; }
            set { 
                if (item != value) {
                    item = value;
                    NotifyPropertyChanged ("Item");
                }
            }
        }

        private string comment;

        public string Comment {
            get { return comment; }
            set {
                if (comment != value) {
                    comment = value;
                    NotifyPropertyChanged ("Comment");
                }
            }
        }
    }
}
