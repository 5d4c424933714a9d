/*
 * Builds the app's user-facing strings by passing English source text, with translator notes,
 * through the Vernacular Catalog, so each call returns the version for the current language.
 * Per-user titles and empty-state messages share one shape: the signed-in user gets a plain
 * phrase, and another user gets a gendered "{0}'s ..." pattern filled with that user's name. Count
 * strings choose a singular or plural form with GetPluralString and fill {0} with the number
 * formatted for the current culture. Empty-state helpers return a primary line and an optional
 * secondary line through out parameters, where a null secondary means there is no second line.
 * Most members look their string up again on every call rather than caching it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vernacular;
using Selbevio.Data;
using Selbevio.Net.Secret;

namespace Selbevio.Localization
{
/// <summary>
/// Static and stateless, so every result reflects whatever the catalog returns at the moment of the
/// call.
/// </summary>
public static class SelbevioCatalog
{
	/// <summary>
	/// The name and gender are only used in the other-user branch; for the signed-in user both are
	/// ignored.
	/// </summary>
	public static string GetHistoryTitle (string name, bool is_current_user, LanguageGender gender)
	{
		if (is_current_user) {
			/* Translators: single word meaning "things you've played recently" */
			return Catalog.GetString ("History");
		} else {
			// GetGenderString picks the translation that matches the gender, and Format then puts
			// the name into {0}. For example, a name of "x" gives "x's History" in English.
			return Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s History", "{0} is the name of a user"), name);
		}
	}
	
	/// <summary>
	/// Same two-branch pattern as GetHistoryTitle, with a different noun.
	/// </summary>
	public static string GetQueueTitle (string name, bool is_current_user, LanguageGender gender)
	{
		if (is_current_user) {
			/* Translators: plural noun "things waiting in line" */
			return Catalog.GetString ("Queue");
		} else {
			return Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s Queue", "{0} is the name of a user"), name);
		}
	}
	
	public static string GetHeavyRotationTitle (string name, bool is_current_user, LanguageGender gender)
	{
		if (is_current_user) {
			/* Translators: phrase that means "your top albums,
			   this is a proper noun" */
			return Catalog.GetString ("Heavy Rotation");
		} else {
			return Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s Heavy Rotation", "{0} is the name of a user"), name);
		}
	}
	
	/// <summary>
	/// Same two-branch pattern; for another user the name is placed in the possessive pattern.
	/// </summary>
	public static string GetCollectionTitle (string name, bool is_current_user, LanguageGender gender)
	{
		if (is_current_user) {
			/* Translators: singular noun "everything in your music library" */
			return Catalog.GetString ("Collection");
		} else {
			return Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s Collection", "{0} is the name of a user"), name);
		}
	}
	
	public static string GetPlaylistsTitle (string name, bool is_current_user, LanguageGender gender)
	{
		if (is_current_user) {
			/* Translators: plural noun "all your playlists" */
			return Catalog.GetString ("Playlists");
		} else {
			return Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s Playlists", "{0} is the name of a user"), name);
		}
	}

	/// <summary>
	/// For another user, only the possessive "{0}'s" comes back with no noun after it, so the
	/// surrounding UI must show what is owned.
	/// </summary>
	public static string GetOwnedPlaylistsTitle (string name, bool is_current_user, LanguageGender gender)
	{
		if (is_current_user) {
			/* Translators: singular pronoun refering to the things that you own */
			return Catalog.GetString ("Yours");
		} else {
			return Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s", "{0} is the name of a user"), name);
		}
	}

	/// <summary>
	/// The query is placed between literal quotation marks as given, without trimming or escaping.
	/// </summary>
	public static string GetSearchResultsTitle (string query)
	{
		return Catalog.Format (Catalog.GetString ("Results for \"{0}\"", "{0} is what a user searched for"), query);
	}

	/// <summary>
	/// The playlist is dereferenced to read OwnerName, so a null playlist throws a
	/// NullReferenceException.
	/// </summary>
	public static string GetPlaylistCreatorString (Playlist playlist)
	{
		return Catalog.Format (Catalog.GetString ("by {0}", "Playlist byline, {0} is the name of a user."), playlist.OwnerName);
	}


	/// <summary>
	/// Has only a primary line; the embedded newline splits the message over two lines wherever the
	/// text is drawn.
	/// </summary>
	public static void GetArtistEmptyText (out string primary)
	{
		primary = Catalog.GetString ("There are no songs\navailable from this artist");
	}

	/// <summary>
	/// For the signed-in user the name is unused, and the secondary line keeps its bracketed token
	/// unchanged. For another user, secondary is set to null.
	/// </summary>
	public static void GetQueueEmptyText (string name, bool is_current_user, LanguageGender gender,
	    out string primary, out string secondary)
	{
		// GetGenderString is called here without a translator description, which differs from the
		// other-user branch.
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				/* Translators: singular noun "a lineup of things waiting to play" */
				"Your queue is empty.");
			secondary = Catalog.GetString (
				/* Translators: [product_name] will be replaced with the name of the product */ 
				"Queue up music to play later using [product_name] on the web.");
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"{0}'s queue is empty.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}

	/// <summary>
	/// The signed-in user's primary text is the same sentence that GetHistoryEmptyText uses, and
	/// only this method adds an explanatory secondary line.
	/// </summary>
	public static void GetHeavyRotationEmptyText (string name, bool is_current_user,
	    LanguageGender gender,
	    out string primary, out string secondary)
	{
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				"You haven't played any music.");
			/* Translators: "heavy rotation" for one user is a selection of the user's
			   top played albums lately */
			secondary = Catalog.GetString ("Your heavy rotation is a selection of your top albums.");
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"{0} hasn't played any music.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}
	
	/// <summary>
	/// Takes no user or gender, so the wording is always second person.
	/// </summary>
	public static void GetHeavyRotationNetworkEmptyText (out string primary, out string secondary)
	{
		/* Translators: "network" refers to the network of users that
		   a particular user is following */
		primary = Catalog.GetString ("You aren't following anybody.");
		/* Translators: "heavy rotation" for a group of users is a selection of all the users' top played albums lately */
		secondary = Catalog.GetString ("Your network's heavy rotation is a selection of your friends' top albums."); 
	}

	/// <summary>
	/// is_all_songs is tested first; when it is false, the offline message is returned in second
	/// person whatever is_current_user and name hold, and secondary is null.
	/// </summary>
	public static void GetCollectionEmptyText (string name, bool is_current_user, LanguageGender gender,
	    bool is_all_songs,
	    out string primary, out string secondary)
	{
		// Only the all-songs view distinguishes the signed-in user from other users.
		if (is_all_songs) {
			if (is_current_user) {
				primary = Catalog.GetGenderString (gender,
					/* Translators: "collection" refers to the collection a user's music library */
					"You don't have a collection.");
				secondary = Catalog.GetString (
					/* Translators: "collection" refers to the collection a user's music library */
					"Search for music, and add it to your collection using the + buttons.");
			} else {
				primary = Catalog.Format (Catalog.GetGenderString (gender,
					"{0} doesn't have a collection.", "{0} is the name of a user"), name);
				secondary = null;
			}
		} else {
			primary = Catalog.GetGenderString (gender,
				/* Translators: "offline collection" refers to the collection a user's music library in airplane mode */
				"You haven't synced any songs to play offline.");
			secondary = null;
		}
	}

	/// <summary>
	/// Same structure as GetCollectionEmptyText, but keyed on is_online: when offline, every caller
	/// gets the second-person offline message and a null secondary.
	/// </summary>
	public static void GetPlaylistsEmptyText (string name, bool is_current_user, LanguageGender gender,
	    bool is_online,
	    out string primary, out string secondary)
	{
		if (is_online) {
			if (is_current_user) {
				primary = Catalog.GetGenderString (gender,
					/* Translators: "playlists" refers to the playlists a user has created */
					"You don't have any playlists.");
				secondary = Catalog.GetString (
					/* Translators: "playlists" refers to the playlists a user has created */
					"Search for a playlist, or start one by finding a song to add and using the + button.");
			} else {
				primary = Catalog.Format (Catalog.GetGenderString (gender,
					"{0} doesn't have any playlists.", "{0} is the name of a user"), name);
				secondary = null;
			}
		} else {
			primary = Catalog.GetGenderString (gender,
				/* Translators: "offline playlists" refers to the playlists a user has created
				   but may not have downloaded for playback when disconnected */
				"You don't have any offline playlists.");
			secondary = null;
		}
	}

	/// <summary>
	/// Follows the common pattern: the signed-in user gets a suggestion as the secondary line, and
	/// other users get null.
	/// </summary>
	public static void GetActivityEmptyText (string name, bool is_current_user, LanguageGender gender,
	    out string primary, out string secondary)
	{
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				/* Translators: phrase that means "no play or collection actions" */
				"You don't have any activity.");
			secondary = Catalog.GetString ("Search for music or playlists to add to your collection.");
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"{0} has no activity.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}
	
	/// <summary>
	/// Has a fixed second-person primary line with no user parameters, like
	/// GetHeavyRotationNetworkEmptyText.
	/// </summary>
	public static void GetActivityNetworkEmptyText (out string primary, out string secondary)
	{
		/* Translators: "network" refers to the network of users that
		   a particular user is following */
		primary = Catalog.GetString ("You aren't following anybody.");
		/* Translators: "network" here refers to the users this user follows */
		secondary = Catalog.GetString ("Your network's activity is based on people you follow."); 
	}

	/// <summary>
	/// Both branches set secondary to null, so callers never get a second line from this method.
	/// </summary>
	public static void GetHistoryEmptyText (string name, bool is_current_user, LanguageGender gender,
	    out string primary, out string secondary)
	{
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				"You haven't played any music.");
			secondary = null;
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"{0} hasn't played any music.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}

	/// <summary>
	/// The other-user branch puts the name at the end of the sentence rather than in possessive
	/// form.
	/// </summary>
	public static void GetRecommendationsEmptyText (string name, bool is_current_user, LanguageGender gender,
	    out string primary, out string secondary)
	{
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				/* Translators: "recommendations" are a list of suggested artists
				   based on your music collection and listening habits */
				"We don't have any recommendations for you.");
			secondary = Catalog.GetString ("Search for music or playlists to add to your collection.");
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"We don't have any recommendations for {0}.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}

	/// <summary>
	/// Same shape as the other per-user empty texts: the signed-in user gets a suggestion line, and
	/// other users get only the primary.
	/// </summary>
	public static void GetFollowersEmptyText (string name, bool is_current_user, LanguageGender gender,
	    out string primary, out string secondary)
	{
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				/* Translators: "following" refers to the list of users
				   this user is following */
				"You aren't following anybody.");
			secondary = Catalog.GetString ("Search for music or playlists to add to your collection.");
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"{0} isn't following anybody.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}

	public static void GetFollowingEmptyText (string name, bool is_current_user, LanguageGender gender,
	    out string primary, out string secondary)
	{
		if (is_current_user) {
			primary = Catalog.GetGenderString (gender,
				/* Translators: phrase that means "no one follows this user" */
				"Nobody is following you.");
			secondary = Catalog.GetString ("Search for music or playlists to add to your collection.");
		} else {
			primary = Catalog.Format (Catalog.GetGenderString (gender,
				"{0} has no followers.", "{0} is the name of a user"), name);
			secondary = null;
		}
	}

	/// <summary>
	/// The gender chooses the translation; there is never a secondary line.
	/// </summary>
	public static void GetSearchResultsEmptyText (LanguageGender gender, out string primary, out string secondary)
	{
		primary = Catalog.GetGenderString (gender,
			/* Translators: "search" refers to a query the user typed into a search box */
			"Your search had no results.");
		secondary = null;
	}


	/// <summary>
	/// The catalog is read on every get, so the text follows the current language.
	/// </summary>
	public static string CouldntLoadContent {
		get { return Catalog.GetString ("Couldn't load content."); }
	}

	/// <summary>
	/// The "N0" format adds group separators and drops decimals, using the current culture. For
	/// example, 1234567 becomes "1,234,567" under en-US and "1.234.567" under de-DE.
	/// </summary>
	public static string GetFormattedNumber (long number)
	{
		return number.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat);
	}

	/// <summary>
	/// The raw count chooses the plural form, while a separately formatted copy fills {0}. For
	/// example, 1 gives "1 song" and 1200 gives "1,200 songs" in en-US.
	/// </summary>
	public static string GetSongCountString (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("{0} song", "{0} songs", count, "{0} is the number of songs"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}

	public static string GetAlbumCountString (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("{0} album", "{0} albums", count, "{0} is the number of albums"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}

	/// <summary>
	/// Same count pattern; only the translator description is worded differently.
	/// </summary>
	public static string GetPlaylistsCountString (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("{0} playlist", "{0} playlists", count, "Parameter is the number of playlists"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}
	
	public static string GetPersonCountString (int people)
	{
		return Catalog.Format (Catalog.GetPluralString ("{0} person", "{0} people", people, "Parameter is the number of people."), people.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}
	
	/// <summary>
	/// The sync-status counts below all use the same count pattern, so a count of 0 uses whatever
	/// form the language's plural rule chooses for zero.
	/// </summary>
	public static string GetWaitingToSyncCountSongs (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("Waiting to sync {0} song", "Waiting to sync {0} songs", count, "{0} is the number of songs"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}
	
	public static string GetSyncingCountSongs (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("Syncing {0} song", "Syncing {0} songs", count, "{0} is the number of songs"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}

	public static string GetUnableToSyncCountSongs (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("Unable to sync {0} song", "Unable to sync {0} songs", count, "{0} is the number of songs"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));	
	}
	
	public static string GetSyncedCountSongs (int count)
	{
		return Catalog.Format (Catalog.GetPluralString ("Synced {0} song", "Synced {0} songs", count, "{0} is the number of songs"), count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}


	/// <summary>
	/// The plain message properties below are each a single catalog lookup with no arguments.
	/// </summary>
	public static string LoginFailedMessage { get { return Catalog.GetString ("Login failed"); } }
	public static string LoginFormEmptyMessage { get { return Catalog.GetString ("You must enter your email address and password."); } }
	public static string SignUpFormEmptyMessage { get { return Catalog.GetString ("You must enter your email address"); } }
	public static string SignUpFormCouldNotVerifyEmailMessage { get { return Catalog.GetString ("An error occurred while registering. Please re-enter your email address"); } }
	public static string SignUpRegistrationFormEmptyMessage { get { return Catalog.GetString ("You must fill out all of the form fields."); } }
	/// <summary>
	/// Returns the pattern with {0} still unfilled, so the caller must Format it with the failure
	/// details.
	/// </summary>
	public static string SignUpRegistrationFailedMessage { get { return Catalog.GetString (
		"Failed to create account: {0}", "{0} is a string containing account creation failure details"); }
	}
	public static string SignUpPasswordsDoNotMatchMessage { get { return Catalog.GetString ("The passwords you entered did not match."); } }
	public static string SignUpPasswordTooShortMessage { get { return Catalog.GetString ("The password you entered is too short."); } }
	public static string TermsOfServiceTitle { get { return Catalog.GetString ("Terms of Service"); } }
	/// <summary>
	/// The bracketed product token comes back unchanged in the returned text.
	/// </summary>
	public static string TermsOfServiceNotAcceptedMessage { get { return Catalog.GetString ("You must accept the terms of service in order to use the [product_name] service."); } }
	public static string TermsOfServiceAcceptStatement { get { return Catalog.GetString ("I accept the [product_name] terms of service."); } }
	public static string SignUpInNetworkConnectionMessage { get {return Catalog.GetString ("[product_name] is not accessible at this time, check that you have a network connection and try again."); } }


	public static string Sync { get { return Catalog.GetString ("Sync"); } }
	public static string CheckingForSongs { get { return Catalog.GetString ("Checking for Songs..."); } }
	public static string NoSongsToSync { get { return Catalog.GetString ("No songs to sync"); } }
	public static string StartingSync { get { return Catalog.GetString ("Starting sync..."); } }
	public static string SyncComplete { get { return Catalog.GetString ("Sync complete"); } }
	public static string LastCheckedNever { get { return Catalog.GetString ("Last checked: never"); } }
	/// <summary>
	/// Returns an unfilled pattern; the caller inserts an already formatted date/time string.
	/// </summary>
	public static string LastCheckedFormat { get { return Catalog.GetString (
		"Last checked: {0}", "{0} is a date/time string"); } }
	/// <summary>
	/// Also unfilled; the caller supplies the number, and its formatting is up to the caller.
	/// </summary>
	public static string PercentDoneFormat { get { return Catalog.GetString (
		"{0}% done", "{0} is a number"); } }
	public static string CheckNow { get { return Catalog.GetString ("Check Now"); } }
	public static string BeginSync { get { return Catalog.GetString ("Begin Sync"); } }
	public static string PauseSync { get { return Catalog.GetString ("Pause Sync"); } }
	public static string ResumeSync { get { return Catalog.GetString ("Resume Sync"); } }
	public static string Paused { get { return Catalog.GetString ("Paused"); } }
	public static string WiFiConnectionNeeded { get { return Catalog.GetString ("Wi-Fi Connection Needed"); } }
	public static string NoNetworkConnection { get { return Catalog.GetString ("No Network Connection"); } }
	public static string AutoSyncingDisabled { get { return Catalog.GetString ("Auto Syncing Disabled"); } }
	public static string NoStorageAvailable { get { return Catalog.GetString ("No Storage Available"); } }
	public static string YourDeviceIsFull { get { return Catalog.GetString ("Your Device is Full"); } }
	public static string Initializing { get { return Catalog.GetString ("Initializing"); } }
	public static string CantSyncWhilePlaying { get { return Catalog.GetString ("Can't Sync While Playing"); } }
	public static string AnErrorOccurred { get { return Catalog.GetString ("An error occurred"); } }


	public static string SubmitLog { get { return Catalog.GetString ("Submit Log"); } }
	public static string SubmitLogHint { get { return Catalog.GetString ("Please explain your problem."); } }


	public static string Code { get { return Catalog.GetString ("Code"); } }


	public static string RedeemGiftCard { get { return Catalog.GetString ("Redeem Gift Card"); } }
	/// <summary>
	/// The product token is left in place here as well, so the caller sees the bracketed form.
	/// </summary>
	public static string UnlimitedSubTypeString { get { return Catalog.GetString ("[product_name] Unlimited"); } }
	public static string Offline { get { return Catalog.GetString ("Offline"); } }
	public static string OfflineNoNetwork { get { return Catalog.GetString ("Offline: No network available"); } }
	public static string GoOffline { get { return Catalog.GetString ("Go Offline"); } }
	public static string Online { get { return Catalog.GetString ("Online"); } }
	public static string GoOnline { get { return Catalog.GetString ("Go Online"); } }

	public static string YouAreNowSubscribed
	{
		get { return Catalog.GetString ("You are now subscribed to [product_name] Unlimited! Enjoy the music!"); }
	}

	/// <summary>
	/// (end_date - DateTime.Now).Days drops the partial day. For example, 36 hours left gives 1 and
	/// "1 day of subscription credit remaining", and a past end date gives 0 or a negative number.
	/// end_date is compared with local time, and its Kind is not checked.
	/// </summary>
	public static string GetCompDaysRemainingString (DateTime end_date)
	{
		int days_remaining = (end_date - DateTime.Now).Days;
		// Unlike the count helpers, days_remaining goes into Format as a raw int with no "N0"
		// formatting.
		return Catalog.Format (Catalog.GetPluralString (
			"{0} day of subscription credit remaining",
			"{0} days of subscription credit remaining", days_remaining,
			"{0} is the number of days remaining"),
			days_remaining);
	}

	/// <summary>
	/// Maps each of the three known settings to a label; any other enum value reaches default and
	/// returns null, so callers must handle null.
	/// </summary>
	public static string GetHighQualityStreamSettingString (Selbevio.Player.HighQualityStreamSetting setting)
	{
		switch (setting) {
		case Selbevio.Player.HighQualityStreamSetting.Always:
			return Catalog.GetString ("Always");
		case Selbevio.Player.HighQualityStreamSetting.Disabled:
			/* Translators: refers to whether you want audio to be higher quality,
			   leave it at normal quality; singular pronoun */
			return Catalog.GetString ("Never");
		case Selbevio.Player.HighQualityStreamSetting.WifiOnly:
			/* Translators: "when the Wi-Fi network is available", singular pronoun */
			return Catalog.GetString ("Wi-Fi Only");
		default:
			return null;
		}
	}

	/// <summary>
	/// Same mapping and null default as GetHighQualityStreamSettingString, for the auto-sync
	/// setting.
	/// </summary>
	public static string GetAutoSyncStatusString (Selbevio.Local.AutoSyncSetting status)
	{
		switch (status) {
		case Selbevio.Local.AutoSyncSetting.Always:
			return Catalog.GetString ("Always");
		case Selbevio.Local.AutoSyncSetting.Disabled:
			return Catalog.GetString ("Never");
		case Selbevio.Local.AutoSyncSetting.WifiOnly:
			/* Translators: "when the Wi-Fi network is available", singular pronoun */
			return Catalog.GetString ("Wi-Fi Only");
		default:
			return null;
		}
	}


	/// <summary>
	/// Tests units from largest to smallest, so each smaller component such as Hours is only read
	/// when every larger unit is zero. A negative span has no positive component and gives "Just
	/// now".
	/// </summary>
	public static string GetWhenString (TimeSpan when)
	{
		string formatted = null;
		if (when.Days >= 1) {
			// Over 24 days is shown in months of 30 days. Math.Round rounds midpoints to even, so
			// 25 days gives 1 month, 45 days (1.5) gives 2, and 75 days (2.5) also gives 2.
			if (when.Days > 24) {
				int months = (int)Math.Round (when.Days / 30d);
				formatted = Catalog.Format (Catalog.GetPluralString (
					"{0} month ago", "{0} months ago", months, "{0} is the number of months"), months);
			} else if (when.Days > 7) {
				// From 8 to 24 days, the days are rounded to whole weeks: 8 gives 1, 11 (1.57)
				// gives 2, and 24 (3.43) gives 3. No whole number of days falls exactly on a half
				// week.
				int weeks = (int)Math.Round (when.Days / 7d);
				formatted = Catalog.Format (Catalog.GetPluralString (
					"{0} week ago", "{0} weeks ago", weeks, "{0} is the number of weeks"), weeks);
			} else {
				// From 1 to 7 days, the exact day count is shown.
				formatted = Catalog.Format (Catalog.GetPluralString (
					"{0} day ago", "{0} days ago", when.Days, "{0} is the number of days"), when.Days);
			}
		} else if (when.Hours >= 1) {
			formatted = Catalog.Format (Catalog.GetPluralString (
				"{0} hour ago", "{0} hours ago", when.Hours, "{0} is the number of hours"), when.Hours);
		} else if (when.Minutes >= 1) {
			formatted = Catalog.Format (Catalog.GetPluralString (
				"{0} minute ago", "{0} minutes ago", when.Minutes, "{0} is the number of minutes"), when.Minutes);
		} else if (when.Seconds >= 1) {
			formatted = Catalog.Format (Catalog.GetPluralString (
				"{0} second ago", "{0} seconds ago", when.Seconds, "{0} is the number of seconds"), when.Seconds);
		} else {
			// Spans under one second, including zero, get a fixed phrase with no number.
			formatted = Catalog.GetString ("Just now");
		}
		return formatted;
	}

	/// <summary>
	/// A null or empty name gives the generic title, and the gender is then ignored.
	/// </summary>
	public static string GetRecentActivityString (string name, Vernacular.LanguageGender gender)
	{
		if (String.IsNullOrEmpty (name)) {
			return Catalog.GetString ("Recent Activity");
		}
		return Catalog.Format (Catalog.GetGenderString (gender,
			"{0}'s Recent Activity", "{0} is the name of a user"), name);
	}
	
	/// <summary>
	/// Uses exact Type equality, so a subclass of Artist, Album, Track, Playlist or User does not
	/// match and falls through to "Show more items".
	/// </summary>
	public static string GetShowMoreResultsTitle (Type type)
	{
		if (type == typeof(Artist)) {
			/* Translators: shows more artists matching the search query */
			return Catalog.GetString ("Show more artists");
		} else if (type == typeof(Album)) {
			/* Translators: shows more albums matching the search query */
			return Catalog.GetString ("Show more albums");
		} else if (type == typeof(Track)) {
			/* Translators: shows more tracks matching the search query */
			return Catalog.GetString ("Show more songs");
		} else if (type == typeof(Playlist)) {
			/* Translators: shows more playlists matching the search query */
			return Catalog.GetString ("Show more playlists");
		} else if (type == typeof(User)) {
			/* Translators: shows more people matching the search query */
			return Catalog.GetString ("Show more people");
		}
		/* Translators: shows more of items not specified matching the search query */
		return Catalog.GetString ("Show more items");
	}
	
	public static string GetShowMoreResultsDescription (Type type, int count)
	{
		// Both English forms are "Show {0}", but the plural lookup still lets languages whose
		// wording changes with the count translate them differently. The count is shown with
		// culture grouping.
		return Catalog.Format (Catalog.GetPluralString ("Show {0}", "Show {0}", count, "{0} is the total number of results found"),
		    count.ToString ("N0", CultureInfo.CurrentCulture.NumberFormat));
	}

	/// <summary>
	/// These links are not translated. Each resolves a fixed relative path through Partner.GetUri
	/// and returns the absolute URI as a string.
	/// </summary>
	public static string TermsOfServiceUrl { get { return Partner.GetUri ("/mobile/termsOfService").AbsoluteUri; } }
	public static string PrivacyPolicyUrl { get { return Partner.GetUri ("/mobile/privacyPolicy").AbsoluteUri; } }
	public static string PaymentTermsUrl { get { return Partner.GetUri ("/mobile/paymentTerms").AbsoluteUri; } }

	public static string Ok { get { return Catalog.GetString ("OK"); } }
	public static string Cancel { get { return Catalog.GetString ("Cancel"); } }
	public static string Accept { get { return Catalog.GetString ("Accept"); } }
	public static string Dismiss { get { return Catalog.GetString ("Dismiss"); } }
	public static string Show { get { return Catalog.GetString ("Show"); } }
	public static string Quit { get { return Catalog.GetString ("Quit"); } }
	public static string ThankYouExclamation { get { return Catalog.GetString ("Thank You!"); } }

	public static string ErrorString { get { return Catalog.GetString ("Error"); } }
	public static string GenericError { get { return Catalog.GetString ("An error occurred, please try again."); } }

	/// <summary>
	/// A literal character that bypasses the catalog, so it is the same in every language.
	/// </summary>
	public static string DownArrowHead { get { return "▼"; } }

	public static string GetFollowingTitle (string name)
	{
		return Catalog.Format (Catalog.GetString ("Following {0}", "{0} is the name of a user"), name);
	}

	/// <summary>
	/// Each label is a separate literal lookup, so both appear in the catalog as their own entries.
	/// </summary>
	public static string GetFollowActionString (bool canUnfollow)
	{
		return canUnfollow ? Catalog.GetString ("Unfollow") : Catalog.GetString ("Follow");
	}

	public static string GetFollowsString (string name)
	{
		return Catalog.Format (Catalog.GetString ("{0} follows you", "{0} is the name of a user"), name);
	}

	/// <summary>
	/// Only the name is substituted; gender is not considered in these follow strings.
	/// </summary>
	public static string GetFollowsTitle (string name)
	{
		return Catalog.Format (Catalog.GetString ("{0} Follows", "{0} is the name of a user"), name);
	}

	public static string Upgrade { get { return Catalog.GetString ("Upgrade"); } }
	public static string UpgradeNow { get { return Catalog.GetString ("Upgrade Now"); } }
	public static string AccountOrTrialExpired { get { return Catalog.GetString ("Account/Trial Expired"); } }
	public static string AccountTypeSelbevioWeb { get { return Catalog.GetString ("[product_name] Web"); } }
	public static string CompEndsToday { get { return Catalog.GetString ("Complimentary subscription - Ends Today!"); } }
	/// <summary>
	/// Upsell texts keep both bracketed tokens unchanged in the returned text.
	/// </summary>
	public static string CompEndsTodayUpsell { get { return Catalog.GetString ("Your complimentary subscription credit ends today. Visit [website_url] from your computer for more information, or subscribe now!"); } }
	public static string CompEndsTomorrow { get { return Catalog.GetString ("Complimentary subscription - Ends Tomorrow!"); } }
	public static string CompEndsTomorrowUpsell { get { return Catalog.GetString ("Your complimentary subscription credit ends tomorrow. Visit [website_url] from your computer for more information, or subscribe now!"); } }
	public static string FreeTrial { get { return Catalog.GetString ("Free Trial"); } }

	public static string GetTrialDaysRemainingString (int days)
	{
		// days goes into {0} exactly as passed, without culture number formatting.
		return Catalog.Format (Catalog.GetString ("Trial - {0} days remaining", "{0} is the number of days remaining in the user's trial"), days);
	}

	public static string GetTrialEndsOnDateString (DateTime dateTime)
	{
		// ToLocalTime treats an Unspecified DateTime as UTC and leaves a Local one as it is.
		// ToShortDateString then uses the current culture's short date pattern.
		return Catalog.Format (Catalog.GetString ("Your free trial ends {0}. Visit [website_url] from your computer for more information, or subscribe now!", "{0} is the date on which the user's free trial ends"), dateTime.ToLocalTime ().ToShortDateString ());
	}

	public static string NoMobileAccess { get { return Catalog.GetString ("No Mobile Access"); } }
	public static string SelbevioWebUpsellToUnlimited { get { return Catalog.GetString ("You must have an [product_name] Unlimited subscription in order to use the mobile apps. You currently have an [product_name] Web subscription. You can continue to use the mobile app only to listen to 30 second preview clips. Please upgrade your subscription to use the mobile app's full features."); } }
	public static string StartFreeMobileTrial { get { return Catalog.GetString ("Start Trial"); } }

	public static string Subscribe { get { return Catalog.GetString ("Subscribe"); } }
	public static string SubscribeNow { get { return Catalog.GetString ("Subscribe Now"); } }
	public static string TrialEndsToday { get { return Catalog.GetString ("Trial - Ends Today"); } }
	public static string TrialEndsTodayUpsell { get { return Catalog.GetString ("Your free trial is ending today. Visit [website_url] from your computer for more information, or subscribe now!"); } }
	public static string TrialEndsTomorrow { get { return Catalog.GetString ("Trial - Ends Tomorrow"); } }
	public static string TrialEndsTomorrowUpsell { get { return Catalog.GetString ("Your free trial ends tomorrow. Visit [website_url] from your computer for more information, or subscribe now!"); } }

	public static string NewPlaylist { get { return Catalog.GetString ("New Playlist"); } }
	public static string ChoosePlaylistTitle { get { return Catalog.GetString ("Choose a Playlist"); } }
	public static string PlaylistTitleHint { get { return Catalog.GetString ("Title"); } }
	public static string InvalidPlaylistName { get { return Catalog.GetString ("Invalid playlist name"); } }
	/// <summary>
	/// Only the message text is defined here; the check on the name happens wherever this string is
	/// shown.
	/// </summary>
	public static string PlaylistNameRules { get { return Catalog.GetString ("Your playlist name cannot be \".\" or \"..\""); } }

	/// <summary>
	/// Title and body of the prompt shown when an action needs the network.
	/// </summary>
	public static string DialogGoOnline { get { return Catalog.GetString ("Go Online?"); } }
	public static string DialogGoOnlineText { get { return Catalog.GetString ("A network connection is needed. Go online?"); } }
}
}
