/*
 * Carries only the base owner and date; BuildUpdate sets its Type.
 */
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class UserJoinedUpdate : Update
    {
        public UserJoinedUpdate (JsonObject data) : base (data)
        {
        }
    }
}
