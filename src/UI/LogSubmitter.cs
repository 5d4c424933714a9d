using System;
using System.Globalization;
using System.Text;

using Hyena;

namespace Selbevio.UI
{
    // Sends the application log to support (the submit-log screen): a header (what the user wrote, the application,
    // system and device) followed by the log, uploaded with SelbevioSecretService.SubmitAppLog under the
    // application id. The platform hands in where the log is read from (LogSubmitter.Implementation = ...);
    // without it only the header is sent.
    public sealed class LogSubmitter : ImplementationContainer<LogSubmitterImplementationBase>
    {
        private const string TAG = "LogSubmitter";

        // callback (true) once the server has taken the log, callback (false) when it could not be sent; it may be
        // called on any thread.
        public static void SubmitAppLog (string description, string reason, Action<bool> callback)
        {
            // Reading the log and uploading stay off the caller's thread.
            ThreadAssist.SpawnThreadPool (() => {
                // The flag makes the callback run at most once, even if the service answers and
                // then throws.
                bool called = false;
                Action<bool> finish = success => {
                    if (called) {
                        return;
                    }
                    called = true;
                    if (!success) {
                        Log.Warning (TAG, "The application log could not be submitted");
                    }
                    if (callback != null) {
                        callback (success);
                    }
                };

                try {
                    string log = BuildLog (description, reason);
                    Log.Info (TAG, "Submitting the application log ({0} characters)", log.Length);
                    Session.WebService.SubmitAppLog (log, Session.AppId, false,
                        result => finish (result != null && result.Result));
                } catch (Exception e) {
                    Log.Error (TAG, e, "Submitting the application log failed");
                    finish (false);
                }
            });
        }

        private static string BuildLog (string description, string reason)
        {
            var text = new StringBuilder ();
            text.AppendLine (description ?? String.Empty);
            text.Append ("Reason: ").AppendLine (reason ?? String.Empty);
            text.AppendFormat ("Application: {0} {1} ({2})", Session.AppId, Session.AppVersion, Session.AppBrand).AppendLine ();
            text.AppendFormat ("System: {0} {1}", Session.SystemModel, Session.SystemVersion).AppendLine ();
            text.Append ("Device: ").AppendLine (Session.DeviceId);
            // The "u" format with the invariant culture gives a sortable UTC stamp, whatever the
            // device's locale.
            text.Append ("Time: ").AppendLine (DateTime.UtcNow.ToString ("u", CultureInfo.InvariantCulture));
            text.AppendLine ();

            var implementation = Implementation;
            if (implementation == null) {
                // The header is still sent, so support gets the user's description without a log.
                text.AppendLine ("(no application log)");
            } else {
                // A null log adds nothing after the header.
                text.Append (implementation.ReadLog () ?? String.Empty);
            }

            return text.ToString ();
        }
    }

    public abstract class LogSubmitterImplementationBase
    {
        protected const string TAG = "LogSubmitter";

        // The application log as it stands (the entries ApplicationProcess has written), read on a worker thread.
        public abstract string ReadLog ();
    }
}
