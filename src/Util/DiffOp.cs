/*
 * The kinds of step a diff can assign to an element.
 */
namespace Selbevio.Util
{
	public enum DiffOp
	{
		/// <summary>
		/// First member, so an unassigned DiffOp field defaults to None.
		/// </summary>
		None,
		Match,
		Delete,
		Insert
	}
}
