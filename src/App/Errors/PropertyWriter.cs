namespace App.Errors
{
	/// <summary>
	/// Collects the properties that a format handler reads from a file.
	/// </summary>
	public class PropertyWriter
	{
	}
}
