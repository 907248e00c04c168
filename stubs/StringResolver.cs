// Stand-in for the program's hidden string table, which did not ship: it decodes nothing and returns the id as text.
public static class StringResolver
{
	public static string GetString(int id)
	{
		return id.ToString();
	}
}
