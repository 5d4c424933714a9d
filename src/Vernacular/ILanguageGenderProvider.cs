/*
 * Contract for any object that exposes a read-only LanguageGender value.
 */
namespace Vernacular
{
	public interface ILanguageGenderProvider
	{
		LanguageGender LanguageGender { get; }
	}
}
