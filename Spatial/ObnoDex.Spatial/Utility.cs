/*
 * Declares an empty internal Utility class with no members.
 */
namespace ObnoDex.Spatial
{
	internal class Utility
	{
		}
}
