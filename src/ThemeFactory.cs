/*
 * A theme whose name comes from StringResolver when constructed.
 */
using torvizo_player.Themes;

public sealed class ThemeFactory : Theme
{
	public ThemeFactory()
	{
		base.Name = StringResolver.GetString(-794584971);
	}

	/// <summary>
	/// Returns a new instance on every call.
	/// </summary>
	public static ThemeFactory Create()
	{
		return new ThemeFactory();
	}
}
