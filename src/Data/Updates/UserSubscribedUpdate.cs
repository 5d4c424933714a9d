/*
 * Carries only the base owner and date; BuildUpdate sets its Type.
 */
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class UserSubscribedUpdate : Update
    {
        public UserSubscribedUpdate (JsonObject data) : base (data)
        {
        }
    }
}
