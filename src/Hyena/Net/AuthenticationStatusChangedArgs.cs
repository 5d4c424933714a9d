/*
 * Event data for an authentication status change, carrying the status before and after it.
 */
using System;

namespace Hyena.Net
{
    public class AuthenticationStatusChangedArgs : EventArgs
    {
        public AuthenticationStatusChangedArgs ()
        {
        }
        
        public AuthenticationStatus NewStatus { get; set; }
        public AuthenticationStatus OldStatus { get; set; }
    }   
}
