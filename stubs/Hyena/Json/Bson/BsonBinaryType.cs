// Replacement for part of the Hyena library (Hyena.Json.Bson), written from the callers in src/.
// BSON binary subtypes (the byte after the length of a binary element).
namespace Hyena.Json.Bson
{
    public enum BsonBinaryType : byte
    {
        Generic = 0x00,
        UserDefined = 0x80
    }
}
