/*
 * Grammatical gender with explicit integers; Neutral, being zero, is the default.
 */
namespace Vernacular
{
	public enum LanguageGender
	{
		Neutral = 0,
		Masculine = 1,
		Feminine = 2,
	}
}
