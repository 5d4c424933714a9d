/*
 * Models a playlist as a Source with owner, collaboration, subscription, tooltip and description
 * fields, each filled from JSON and raising a change notification. CopyData runs the shared Source
 * copy first and then overlays the playlist keys. Each call passes the current value as the
 * fallback, and for URIs the current value is kept when GetUri yields null. The collection and
 * offline flags are not stored here. They are read from the current user's collection on each
 * access, so they follow that collection without any setter running.
 */
namespace Selbevio.Data {

    using System;

    using Hyena.Json;

    public class Playlist : Source {

        /// <summary>
        /// Backing fields, written in this class only through their property setters, which notify
        /// just when the value really changes.
        /// </summary>
        private PlaylistInvolvement involvement;
        private bool allow_collaboration;
        private bool is_collaborating;
        private bool is_subscribed;
        private ObjectKey owner_key;
        private Uri owner_uri;
        private Uri owner_icon;
        private string owner_name;
        private string artists_tooltip;
        private DateTime last_updated;
        private string description;

        public Playlist (ObjectKey key) : base (key) { }
        public Playlist (JsonObject data) : base (data) { }

        [SelbevioField ("involvement")]
        public PlaylistInvolvement Involvement {
            get { return involvement; }
            // Comparing enum values means reassigning the same involvement raises no notification;
            // CanEdit is derived from this value on each read.
            set { if (value != involvement) { involvement = value; NotifyPropertyChanged ("Involvement"); } }
        }

        [SelbevioField ("allowCollaboration")]
        public bool AllowCollaboration {
            get { return allow_collaboration; }
            set { if (value != allow_collaboration) { allow_collaboration = value; NotifyPropertyChanged ("AllowCollaboration"); } }
        }

        [SelbevioField ("isCollaborating", IsDetailed = true)]
        public bool IsCollaborating {
            get { return is_collaborating; }
            set { if (value != is_collaborating) { is_collaborating = value; NotifyPropertyChanged ("IsCollaborating"); } }
        }

        [SelbevioField ("isSubscribed", IsDetailed = true)]
        public bool IsSubscribed {
            get { return is_subscribed; }
            set { if (value != is_subscribed) { is_subscribed = value; NotifyPropertyChanged ("IsSubscribed"); } }
        }

        [SelbevioField ("ownerKey")]
        public ObjectKey OwnerKey {
            get { return owner_key; }
            set { if (value != owner_key) { owner_key = value; NotifyPropertyChanged ("OwnerKey"); } }
        }

        [SelbevioField ("ownerUrl")]
        public Uri OwnerUri {
            get { return owner_uri; }
            // Uri's != compares by value, so assigning an equal Uri parsed anew does not fire a
            // notification.
            set { if (value != owner_uri) { owner_uri = value; NotifyPropertyChanged ("OwnerUri"); } }
        }

        [SelbevioField ("ownerIcon")]
        public Uri OwnerIcon {
            get { return owner_icon; }
            set { if (value != owner_icon) { owner_icon = value; NotifyPropertyChanged ("OwnerIcon"); } }
        }

        [SelbevioField ("owner")]
        public string OwnerName {
            get { return owner_name; }
            set { if (value != owner_name) { owner_name = value; NotifyPropertyChanged ("OwnerName"); } }
        }

        [SelbevioField ("artistsTooltip")]
        public string ArtistsTooltip {
            get { return artists_tooltip; }
            set { if (value != artists_tooltip) { artists_tooltip = value; NotifyPropertyChanged ("ArtistsTooltip"); } }
        }

        [SelbevioField ("lastUpdated")]
        public DateTime LastUpdated {
            get { return last_updated; }
            set { if (value != last_updated) { last_updated = value; NotifyPropertyChanged ("LastUpdated"); } }
        }

        [SelbevioField ("description", IsDetailed = true)]
        public string Description {
            get { return description; }
            set { if (value != description) { description = value; NotifyPropertyChanged ("Description"); } }
        }

        protected override void CopyData (JsonObject data)
        {
            // The base copy runs first, so the Source fields and its Status notification come
            // before the playlist fields below are set.
            base.CopyData (data);

            // The current key is handed in as the first argument, in the same way
            // GetValueOrFallback takes the current value below.
            OwnerKey = data.GetKey (OwnerKey, "ownerKey");
            OwnerName = data.GetValueOrFallback<string> (OwnerName, "owner");
            // The ?? keeps the existing owner URI when GetUri returns null, so a partial update
            // cannot set it to null.
            OwnerUri = data.GetUri ("ownerUrl") ?? OwnerUri;
            OwnerIcon = data.GetUri ("ownerIcon", true) ?? OwnerIcon;
            LastUpdated = data.GetValueOrFallback<DateTime> (LastUpdated, "lastUpdated");
            AllowCollaboration = data.GetValueOrFallback<bool> (AllowCollaboration, "allowCollaboration");
            IsCollaborating = data.GetValueOrFallback<bool> (IsCollaborating, "isCollaborating");
            IsSubscribed = data.GetValueOrFallback<bool> (IsSubscribed, "isSubscribed");
            ArtistsTooltip = data.GetValueOrFallback<string> (ArtistsTooltip, "artistsTooltip");
            Description = data.GetValueOrFallback<string> (Description, "description");
        }

        public override bool IsInCollection {
            get {
                // Short-circuits to false when there is no current user or no collection, instead
                // of dereferencing null.
                return Session.CurrentUser != null &&
                    Session.CurrentUser.Collection != null &&
                    Session.CurrentUser.Collection.IsInCollection (this);
            }
        }

        public override bool IsSetAvailableOffline {
            get {
                return Session.CurrentUser != null &&
                    Session.CurrentUser.Collection != null &&
                    Session.CurrentUser.Collection.IsSetOffline (this);
            }
        }

        public bool CanEdit {
            // Only the Owned and Collaborated involvement values allow editing; any other value
            // gives false.
            get { return Involvement == PlaylistInvolvement.Owned || Involvement == PlaylistInvolvement.Collaborated; }
        }
    }
}
