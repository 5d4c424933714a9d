// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: sign-up (region / invite gate, invitation e-mail with a confirmation code,
// account creation, the wait-list), third-party app metadata, and the billing stand-ins, which answer
// unpaid: no trial is started, no redemption code is accepted, the subscribe link and carrier billing
// change nothing. Only a test's own C# call (MusicServer.SetSubscription) changes a subscription.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Selbevio.Server
{
    partial class Api
    {
        static readonly Regex email_pattern = new Regex (@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        static readonly Regex username_pattern = new Regex (@"^[A-Za-z0-9_]{3,30}$");

        internal readonly Dictionary<string, string> Invites = new Dictionary<string, string> (); // code -> e-mail
        internal readonly List<string> Waitlist = new List<string> ();

        void RegisterAccountMethods ()
        {
            Add ("checkInviteAllowed", CheckInviteAllowed, false);
            Add ("selfInvite", SelfInvite, false);
            Add ("signupUser", SignupUser, false);
            Add ("letMeKnowWhenSelbevioIsAvailable", LetMeKnow, false);
            Add ("applicationMetadata", ApplicationMetadata, false);
            Add ("createMobileTrial", CreateMobileTrial);
            Add ("applyRedemptionCode", ApplyRedemptionCode);
            Add ("generateMobileSubscribeLink", GenerateMobileSubscribeLink);
            Add ("setCarrierSubscription", SetCarrierSubscription);
        }

        JsonNode CheckInviteAllowed (ApiRequest request)
        {
            return new JsonObject { ["allowed"] = data.InviteAllowed };
        }

        /// <summary>
        /// No mail leaves this server: the message, with any confirmation code in it, goes only to
        /// the server log, so a test reads the code for signupUser from there.
        /// </summary>
        void SendMail (string to, string subject, string body)
        {
            server.WriteLog ("mail to {0}: {1}: {2}", to, subject, body);
        }

        // Sends (prints) an invitation with a confirmation code for signupUser
        JsonNode SelfInvite (ApiRequest request)
        {
            var email = (request.Str ("email") ?? "").Trim ();
            if (!data.InviteAllowed) {
                return new JsonObject { ["success"] = false, ["error"] = "Selbevio is not available in your region yet." };
            }
            if (!email_pattern.IsMatch (email)) {
                return new JsonObject { ["success"] = false, ["error"] = "Please enter a valid e-mail address." };
            }
            if (data.FindUserByEmail (email) != null) {
                return new JsonObject { ["success"] = false, ["error"] = "There is already an account for " + email + "." };
            }
            foreach (var old in Invites.Where (p => String.Equals (p.Value, email, StringComparison.OrdinalIgnoreCase)).Select (p => p.Key).ToList ()) {
                Invites.Remove (old);
            }
            string code;
            do {
                code = random.Next (100000, 1000000).ToString (CultureInfo.InvariantCulture);
            } while (Invites.ContainsKey (code));
            Invites[code] = email;
            SendMail (email, "Your Selbevio invitation", "Your confirmation code is " + code + ".");
            return new JsonObject { ["success"] = true };
        }

        static void AddError (JsonObject errors, string field, string message)
        {
            if (errors[field] == null) {
                errors[field] = new JsonArray ();
            }
            errors[field].AsArray ().Add (message);
        }

        // birthday as the client writes it: year-month-day without padding
        static DateTime? ParseBirthday (string text)
        {
            var parts = (text ?? "").Split ('-');
            int y, m, d;
            if (parts.Length == 3 && Int32.TryParse (parts[0], out y) && Int32.TryParse (parts[1], out m) &&
                Int32.TryParse (parts[2], out d) && y >= 1 && m >= 1 && m <= 12 && d >= 1 && d <= DateTime.DaysInMonth (y, m)) {
                return new DateTime (y, m, d);
            }
            return null;
        }

        // {success, email} or {success: false, errors: {field: [messages]}}
        JsonNode SignupUser (ApiRequest request)
        {
            var errors = new JsonObject ();
            string email = null;
            var code = (request.Str ("invite_code") ?? "").Trim ();
            if (code.Length == 0) {
                AddError (errors, "invite_code", "Enter the confirmation code from your invitation e-mail.");
            } else if (!Invites.TryGetValue (code, out email)) {
                AddError (errors, "invite_code", "The confirmation code is not valid.");
            } else if (data.FindUserByEmail (email) != null) {
                AddError (errors, "invite_code", "This invitation has already been used.");
            }

            var first = (request.Str ("first_name") ?? "").Trim ();
            var last = (request.Str ("last_name") ?? "").Trim ();
            if (first.Length == 0) {
                AddError (errors, "first_name", "Enter your first name.");
            }
            if (last.Length == 0) {
                AddError (errors, "last_name", "Enter your last name.");
            }

            var birthday = ParseBirthday (request.Str ("birthday"));
            if (birthday == null) {
                AddError (errors, "birthday", "Enter your date of birth.");
            } else if (birthday.Value.AddYears (data.MinimumAge) > DateTime.UtcNow.Date) {
                AddError (errors, "birthday", "You must be at least " + data.MinimumAge + " years old to use Selbevio.");
            }

            var password = request.Str ("password1") ?? "";
            if (password.Length < 6) {
                AddError (errors, "password1", "Passwords must be at least 6 characters long.");
            }
            if (password != (request.Str ("password2") ?? "")) {
                AddError (errors, "password2", "The passwords do not match.");
            }
            if (!request.Bool ("seen_terms", false)) {
                AddError (errors, "seen_terms", "You must accept the terms of service.");
            }

            var username = (request.Str ("vanity_name") ?? "").Trim ();
            if (username.Length == 0 && email != null) {
                // none given: made from the e-mail address
                var stem = new string (email.Split ('@')[0].Where (c => Char.IsLetterOrDigit (c) || c == '_').ToArray ());
                stem = stem.Length >= 3 ? stem : stem + "user";
                username = stem;
                for (int n = 2; data.FindUserByUsername (username) != null; n++) {
                    username = stem + n;
                }
            } else if (!username_pattern.IsMatch (username)) {
                AddError (errors, "vanity_name", "User names have 3 to 30 letters, digits or underscores.");
            } else if (data.FindUserByUsername (username) != null) {
                AddError (errors, "vanity_name", "The user name " + username + " is taken.");
            }

            if (errors.Count > 0) {
                return new JsonObject { ["success"] = false, ["errors"] = errors };
            }

            var gender = (request.Str ("gender") ?? "").Trim ().ToLowerInvariant ();
            var user = data.NewUser ();
            user.Email = email;
            user.Password = password;
            user.FirstName = first;
            user.LastName = last;
            user.Username = username;
            user.Gender = gender.StartsWith ("m") ? "m" : gender.StartsWith ("f") ? "f" : "";
            user.Location = request.Str ("location") ?? "";
            user.TrialAvailable = true;
            Invites.Remove (code);
            data.AddUpdate (new Update { Type = Update.UserJoined, OwnerKey = user.Key, Date = user.Joined });
            SendMail (email, "Welcome to Selbevio", "Your account " + username + " is ready.");
            return new JsonObject { ["success"] = true, ["email"] = email, ["user"] = user.Key };
        }

        JsonNode LetMeKnow (ApiRequest request)
        {
            var email = (request.Str ("email") ?? "").Trim ();
            if (!email_pattern.IsMatch (email)) {
                return false;
            }
            if (!Waitlist.Contains (email, StringComparer.OrdinalIgnoreCase)) {
                Waitlist.Add (email);
            }
            return true;
        }

        JsonNode ApplicationMetadata (ApiRequest request)
        {
            var app = data.FindOAuth1App (request.Required ("consumer_key"));
            if (app == null) {
                throw new ApiError ("Unknown application");
            }
            return new JsonObject { ["name"] = app.Name, ["description"] = app.Description, ["consumer_key"] = app.ConsumerKey };
        }

        JsonNode CreateMobileTrial (ApiRequest request)
        {
            throw new ApiError (request.User.CanGetMobileTrial
                ? "Trials cannot be started on this server; nothing was changed."
                : "This account cannot start a trial.");
        }

        JsonNode ApplyRedemptionCode (ApiRequest request)
        {
            var code = (request.Str ("code") ?? "").Trim ();
            return new JsonObject {
                ["success"] = false,
                ["message"] = code.Length == 0 ? "Enter a code." : "The code " + code + " is not valid."
            };
        }

        // A page that explains that nothing can be bought here
        JsonNode GenerateMobileSubscribeLink (ApiRequest request)
        {
            var device = request.Str ("deviceid") ?? "";
            return new JsonObject {
                ["url"] = request.BaseUrl + "/subscribe?user=" + Uri.EscapeDataString (request.User.Key) +
                    "&deviceid=" + Uri.EscapeDataString (device)
            };
        }

        // operation 0 (OptIn) is refused; 1 (StoreInfo) keeps the carrier details and grants nothing
        JsonNode SetCarrierSubscription (ApiRequest request)
        {
            int operation = request.Int ("operation", -1);
            JsonObject info;
            try {
                info = JsonNode.Parse (request.Str ("subscriptionInfo") ?? "{}").AsObject ();
            } catch (Exception e) when (e is JsonException || e is InvalidOperationException) {
                throw new ApiError ("subscriptionInfo is not a JSON object");
            }
            switch (operation) {
            case 0:
                return new JsonObject { ["success"] = false, ["message"] = "Carrier billing is not available on this server." };
            case 1:
                request.User.CarrierInfo = info;
                return new JsonObject { ["success"] = true, ["message"] = "Carrier details stored; no subscription was granted." };
            default:
                throw new ApiError ("Unknown operation: " + operation);
            }
        }
    }
}
