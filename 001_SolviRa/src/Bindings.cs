/*
 * Names eight fixed string keys, so other code can use them without repeating the literal text.
 */
namespace SolviRa
{
	/// <summary>
	/// Const values are compiled into each place that uses them.
	/// </summary>
	internal static class Bindings
	{
		// 扸|嫜
		internal const string Inactive = "扸|嫜";

		// 扸|嫟
		internal const string Active = "扸|嫟";

		// 扸|嶣
		internal const string Panel = "扸|嶣";

		// 扸|席
		internal const string BarBase = "扸|席";

		// 扸|師
		internal const string BarFill = "扸|師";

		// 扸|帬
		internal const string BarBack = "扸|帬";

		// 扸|妰
		internal const string Coin = "扸|妰";

		// 扸|嫤
		internal const string Badge = "扸|嫤";
	}
}
