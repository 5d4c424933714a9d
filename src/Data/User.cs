/*
 * A user account model whose profile, subscription, trial and social-count data are
 * change-notifying properties, each tagged with the JSON field name it maps to. CopyData fills
 * those properties from a JsonObject, passing current values as fallbacks, decoding subscription
 * types from numbers and decoding gender from a one-letter code. Name, IsInTrial and
 * LanguageGender are recomputed from the stored properties on every read. Collection and Playlists
 * are created on first access and then cached on the instance.
 */
using System;

using Hyena.Json;

using Vernacular;

namespace Selbevio.Data
{
    public class User : ObjectModel, ILanguageGenderProvider
    {
        #region Fields

        /// <summary>
        /// These are the backing fields for the attributed properties. The ObjectKey fields start
        /// as default, which equals ObjectKey.Empty.
        /// </summary>
        string username;
        string display_name;
        string first_name;
        string last_name;
        Gender gender;
        long library_version;
        DateTime trial_end_date;
        DateTime comp_end_date;
        long following_count;
        long follower_count;
        SubscriptionType subscription_type;
        SubscriptionType actual_subscription_type;
        ObjectKey heavy_rotation_radio_key;
        ObjectKey network_heavy_rotation_radio_key;
        ObjectKey collection_radio_key;

        bool can_get_mobile_trial;
        bool is_subscriber;
        string start_trial_message;
        string trial_done_message;
        string location;
        bool follows_you;
        bool can_unfollow;
        long track_count;
        long playlist_count;

        /// <summary>
        /// Each is created on the first read of Collection or Playlists and kept for the life of
        /// the instance.
        /// </summary>
        Collection collection;
        Playlists playlists;

        #endregion

        #region Constructors

        public User (ObjectKey key) : base (key)
        {
        }

        public User (JsonObject data) : base (data)
        {
        }

        #endregion

        #region Public Accessors Properties

        /// <summary>
        /// Every setter in this region calls NotifyPropertyChanged only when the new value differs,
        /// so reassigning the same data from CopyData raises nothing.
        /// </summary>
        [SelbevioField ("username")]
        public string Username {
            get { return username; }
            set {
                // String inequality compares contents, not references.
                if (value != username) {
                    username = value;
                    NotifyPropertyChanged ("Username");
                }
            }
        }

        [SelbevioField ("displayName")]
        public string DisplayName {
            get { return display_name; }
            set {
                if (value != display_name) {
                    display_name = value;
                    NotifyPropertyChanged ("DisplayName");
                }
            }
        }

        [SelbevioField ("firstName")]
        public string FirstName {
            get { return first_name; }
            set {
                if (value != first_name) {
                    first_name = value;
                    NotifyPropertyChanged ("FirstName");
                }
            }
        }

        [SelbevioField ("lastName")]
        public string LastName {
            get { return last_name; }
            set {
                if (value != last_name) {
                    last_name = value;
                    NotifyPropertyChanged ("LastName");
                }
            }
        }

        [SelbevioField ("gender")]
        public Gender Gender {
            get { return gender; }
            set {
                if (value != gender) {
                    gender = value;
                    NotifyPropertyChanged ("Gender");
                }
            }
        }

        [SelbevioField ("libraryVersion")]
        public long LibraryVersion {
            get { return library_version; }
            set {
                if (value != library_version) {
                    library_version = value;
                    NotifyPropertyChanged ("LibraryVersion");
                }
            }
        }

        /// <summary>
        /// Also drives IsInTrial. The default value, DateTime.MinValue, never counts as a future
        /// date.
        /// </summary>
        [SelbevioField ("trialEndDate")]
        public DateTime TrialEndDate {
            get { return trial_end_date; }
            set {
                if (value != trial_end_date) {
                    trial_end_date = value;
                    NotifyPropertyChanged ("TrialEndDate");
                }
            }
        }

        [SelbevioField ("compEndDate")]
        public DateTime CompEndDate {
            get { return comp_end_date; }
            set {
                if (value != comp_end_date) {
                    comp_end_date = value;
                    NotifyPropertyChanged ("CompEndDate");
                }
            }
        }

        [SelbevioField ("followingCount")]
        public long FollowingCount {
            get { return following_count; }
            set {
                if (value != following_count) {
                    following_count = value;
                    NotifyPropertyChanged ("FollowingCount");
                }
            }
        }

        [SelbevioField ("followerCount")]
        public long FollowerCount {
            get { return follower_count; }
            set {
                if (value != follower_count) {
                    follower_count = value;
                    NotifyPropertyChanged ("FollowerCount");
                }
            }
        }

        /// <summary>
        /// Stored as the enum, but CopyData reads it from a numeric JSON value.
        /// </summary>
        [SelbevioField ("subscriptionType")]
        public SubscriptionType SubscriptionType {
            get { return subscription_type; }
            set {
                if (value != subscription_type) {
                    subscription_type = value;
                    NotifyPropertyChanged ("SubscriptionType");
                }
            }
        }

        [SelbevioField ("actualSubscriptionType")]
        public SubscriptionType ActualSubscriptionType {
            get { return actual_subscription_type; }
            set {
                if (value != actual_subscription_type) {
                    actual_subscription_type = value;
                    NotifyPropertyChanged ("ActualSubscriptionType");
                }
            }
        }

        /// <summary>
        /// The JSON name omits "Radio", and CopyData reads the same name.
        /// </summary>
        [SelbevioField ("heavyRotationKey")]
        public ObjectKey HeavyRotationRadioKey {
            get { return heavy_rotation_radio_key;  }
            set {
                // ObjectKey's operator treats null and empty as equal, so switching between them
                // does not notify.
                if (value != heavy_rotation_radio_key) {
                    heavy_rotation_radio_key = value;
                    NotifyPropertyChanged ("HeavyRotationRadioKey");
                }
            }
        }

        [SelbevioField ("networkHeavyRotationKey")]
        public ObjectKey NetworkHeavyRotationRadioKey {
            get { return network_heavy_rotation_radio_key; }
            set {
                if (value != network_heavy_rotation_radio_key) {
                    network_heavy_rotation_radio_key = value;
                    NotifyPropertyChanged ("NetworkHeavyRotationRadioKey");
                }
            }
        }

        [SelbevioField ("collectionKey")]
        public ObjectKey CollectionRadioKey {
            get { return collection_radio_key; }
            set {
                if (value != collection_radio_key) {
                    collection_radio_key = value;
                    NotifyPropertyChanged ("CollectionRadioKey");
                }
            }
        }

        [SelbevioField ("canGetMobileTrial")]
        public bool CanGetMobileTrial {
            get { return can_get_mobile_trial; }
            set {
                if (value != can_get_mobile_trial) {
                    can_get_mobile_trial = value;
                    NotifyPropertyChanged ("CanGetMobileTrial");
                }
            }
        }

        [SelbevioField ("isSubscriber")]
        public bool IsSubscriber {
            get { return is_subscriber; }
            set {
                if (value != is_subscriber) {
                    is_subscriber = value;
                    NotifyPropertyChanged ("IsSubscriber");
                }
            }
        }

        [SelbevioField ("startTrialMessage")]
        public string StartTrialMessage {
            get { return start_trial_message; }
            set {
                if (value != start_trial_message) {
                    start_trial_message = value;
                    NotifyPropertyChanged ("StartTrialMessage");
                }
            }
        }

        [SelbevioField ("trialDoneMessage")]
        public string TrialDoneMessage {
            get { return trial_done_message; }
            set {
                if (value != trial_done_message) {
                    trial_done_message = value;
                    NotifyPropertyChanged ("TrialDoneMessage");
                }
            }
        }

        [SelbevioField ("location")]
        public string Location {
            get { return location; }
            set {
                if (value != location) {
                    location = value;
                    NotifyPropertyChanged ("Location");
                }
            }
        }

        [SelbevioField ("followsYou")]
        public bool FollowsYou {
            get { return follows_you; }
            set {
                if (value != follows_you) {
                    follows_you = value;
                    NotifyPropertyChanged ("FollowsYou");
                }
            }
        }

        [SelbevioField ("canUnfollow")]
        public bool CanUnfollow {
            get { return can_unfollow; }
            set {
                if (value != can_unfollow) {
                    can_unfollow = value;
                    NotifyPropertyChanged ("CanUnfollow");
                }
            }
        }

        [SelbevioField ("trackCount")]
        public long TrackCount {
            get { return track_count; }
            set {
                if (value != track_count) {
                    track_count = value;
                    NotifyPropertyChanged ("TrackCount");
                }
            }
        }

        [SelbevioField ("playlistCount")]
        public long PlaylistCount {
            get { return playlist_count; }
            set {
                if (value != playlist_count) {
                    playlist_count = value;
                    NotifyPropertyChanged ("PlaylistCount");
                }
            }
        }

        public Collection Collection {
            // Built through Session on first access; later reads return that same object.
            get { return collection ?? (collection = Session.CreateCollectionForUser (this)); }
        }

        public Playlists Playlists {
            // Created from this user's ObjectKey on first access and reused after that.
            get { return playlists ?? (playlists = new Playlists (this.ObjectKey)); }
        }
        
        public override string Name {
            // An empty DisplayName is returned as it is; only null falls back to the joined names.
            // For example, FirstName "Ana" with LastName null gives "Ana " trimmed to "Ana", and
            // both null give the empty string.
            get { return DisplayName ?? (FirstName + " " + LastName).Trim (); }
            // Writes are ignored, because the name is always derived from the fields above.
            set { }
        }

        public bool IsInTrial {
            get {
                // True only while the trial end is still ahead of the local clock and the
                // subscription type is Unlimited. A default TrialEndDate is never ahead, so it
                // yields false.
                return TrialEndDate > DateTime.Now && SubscriptionType.Unlimited == SubscriptionType;
            }
        }
        #endregion

        /// <summary>
        /// Marked serializable but not as a server field, so the field-name queries in
        /// ObjectModelReflection leave it out.
        /// </summary>
        [SelbevioSerializable("timestamp")]
        public DateTime Timestamp { get {return timestamp;} set { if (timestamp != value) {timestamp = value; NotifyPropertyChanged("Timestamp");}}}

        DateTime timestamp;
        /// <summary>
        /// Lets localization choose grammatical gender from the user's Gender.
        /// </summary>
        public LanguageGender LanguageGender
        {

            get
            {
                // Male and Female map directly; Unspecified and any other value fall through to
                // Neutral.
                switch (this.Gender)
                {
                    case Gender.Male:
                        return LanguageGender.Masculine;
                        
                    case Gender.Female:
                        return LanguageGender.Feminine;

                    default:
                        return LanguageGender.Neutral;
                }
            }
        }

        protected override void CopyData(JsonObject data)
        {
            base.CopyData(data);
            // Stamped with the UTC time of every copy, whether or not data contains any user
            // fields.
            Timestamp = DateTime.UtcNow;
            // Each read passes the property's current value as the fallback argument, so a key
            // absent from data keeps the existing value.
            Username = data.GetValueOrFallback<string>(Username, "username");
            DisplayName = data.GetValueOrFallback<string>(DisplayName, "displayName");
            FirstName = data.GetValueOrFallback<string>(FirstName, "firstName");
            LastName = data.GetValueOrFallback<string>(LastName, "lastName");
            LibraryVersion = data.GetValueOrFallback<long>(LibraryVersion, "libraryVersion");
            FollowerCount = data.GetValueOrFallback<long>(FollowerCount, "followerCount");
            FollowingCount = data.GetValueOrFallback<long>(FollowingCount, "followingCount");
            TrialEndDate = data.GetValueOrFallback<DateTime>(TrialEndDate, "trialEndDate");
            CompEndDate = data.GetValueOrFallback<DateTime>(CompEndDate, "compEndDate");

            // Keys go through GetKey with the current key as fallback, using the same JSON names
            // as the attributes above.
            HeavyRotationRadioKey = data.GetKey(HeavyRotationRadioKey, "heavyRotationKey");
            NetworkHeavyRotationRadioKey = data.GetKey(NetworkHeavyRotationRadioKey, "networkHeavyRotationKey");
            CollectionRadioKey = data.GetKey(CollectionRadioKey, "collectionKey");

            CanGetMobileTrial = data.GetValueOrFallback<bool>(CanGetMobileTrial, "canGetMobileTrial");
            StartTrialMessage = data.GetValueOrFallback<string>(StartTrialMessage, "startTrialMessage");
            TrialDoneMessage = data.GetValueOrFallback<string>(TrialDoneMessage, "trialDoneMessage");
            IsSubscriber = data.GetValueOrFallback<bool>(IsSubscriber, "isSubscriber");
            Location = data.GetValueOrFallback<string>(Location, "location");
            FollowsYou = data.GetValueOrFallback<bool>(FollowsYou, "followsYou");
            CanUnfollow = data.GetValueOrFallback<bool>(CanUnfollow, "canUnfollow");
            TrackCount = data.GetValueOrFallback<long>(TrackCount, "trackCount");
            PlaylistCount = data.GetValueOrFallback<long>(PlaylistCount, "playlistCount");

            long value;
            // Both subscription types are set only when their key is present. The cast accepts any
            // number, including one with no named SubscriptionType member.
            if (data.TryGetValue<long> ("subscriptionType", out value)) {
                SubscriptionType = (SubscriptionType) value;
            }
            if (data.TryGetValue<long> ("actualSubscriptionType", out value)) {
                ActualSubscriptionType = (SubscriptionType) value;
            }

            string gender;
            // "M" or "m" gives Male, and "F" or "f" gives Female. Any other string, including
            // empty or "male", gives Unspecified, and a missing key leaves Gender unchanged.
            if (data.TryGetValue<string> ("gender", out gender)) {
                switch (gender) {
                    case "M": case "m": Gender = Gender.Male; break;
                    case "F": case "f": Gender = Gender.Female; break;
                    default: Gender = Gender.Unspecified; break;
                }
            }
        }
    }
}
