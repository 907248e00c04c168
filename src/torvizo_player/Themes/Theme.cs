/*
 * Plain theme data that holds only a public, mutable name.
 */
namespace torvizo_player.Themes;

public class Theme
{
	public string Name;
}
