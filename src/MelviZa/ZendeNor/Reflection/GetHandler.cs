/*
 * Delegate that reads a member's value from a source object.
 */
namespace ZendeNor.Reflection
{
	public delegate object GetHandler(object source);
}
