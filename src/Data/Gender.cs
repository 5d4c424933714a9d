namespace Selbevio.Data
{
    // Read from the server as "m" / "f" (User.CopyData); stored as a number with the user (BSON)
    public enum Gender
    {
        /// <summary>
        /// Zero is the default value, so an unset field reads as Unspecified.
        /// </summary>
        Unspecified = 0,
        Male = 1,
        Female = 2
    }
}
