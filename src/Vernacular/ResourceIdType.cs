/*
 * The two forms a resource identifier can take; ComprehensibleIdentifier is the default value.
 */
namespace Vernacular
{
	public enum ResourceIdType
	{
		ComprehensibleIdentifier,
		Base64,
	}
}
