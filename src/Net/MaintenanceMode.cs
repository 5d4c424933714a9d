/*
 * Turns an HTTP response into a maintenance state. A 503 or 502 marks the service as in
 * unscheduled maintenance, and a Retry-After header that yields a future time upgrades it to
 * scheduled, with that time as ExpectedCompletion. Any other status, or a null response, gives the
 * default value, which is the same as Empty.
 */
using System;
using System.Net;

namespace Selbevio.Net
{
    public struct MaintenanceMode
    {
        public static readonly MaintenanceMode Empty = new MaintenanceMode ();
        
        public static MaintenanceMode FromResponse (HttpWebResponse response)
        {
            var mode = new MaintenanceMode ();
            
            if (response == null || (response.StatusCode != HttpStatusCode.ServiceUnavailable && 
                response.StatusCode != HttpStatusCode.BadGateway)) {
                return mode;
            }
            
            mode.Type = MaintenanceModeType.Unscheduled;

            if (response.Headers == null) {
                return mode;
            }

            var retry_after = response.Headers["Retry-After"];
            if (String.IsNullOrEmpty (retry_after)) {
                return mode;
            }

            DateTime date;
            // Retry-After is read first as a date, then as whole seconds. For example, if 120
            // fails date parsing, the seconds branch sets the completion to UtcNow plus two
            // minutes.
            if (DateTime.TryParse (retry_after, out date)) {
                mode.ExpectedCompletion = date;
            } else {
                int seconds;
                if (Int32.TryParse (retry_after, out seconds)) {
                    mode.ExpectedCompletion = DateTime.UtcNow + TimeSpan.FromSeconds (seconds);
                }
            }

            // A completion time that was never set (MinValue) or is already past leaves the mode
            // Unscheduled and resets the time to MinValue. So ExpectedCompletion only holds a real
            // value when Type is Scheduled.
            if (mode.ExpectedCompletion > DateTime.UtcNow) {
                mode.Type = MaintenanceModeType.Scheduled;
            } else {
                mode.ExpectedCompletion = DateTime.MinValue;
            }

            return mode;
        }
        
        public MaintenanceModeType Type { get; private set; }
        public DateTime ExpectedCompletion { get; private set; }
        
        public override string ToString ()
        {
            if (Type == MaintenanceModeType.Scheduled) {
                return String.Format("Type={0}, ExpectedCompletion={1}", Type, ExpectedCompletion);
            } else {
                return String.Format("Type={0}", Type);
            }
        }
    }
}
