/*
 * Delegate that assigns a value to a member of a source object.
 */
namespace ZendeNor.Reflection
{
	public delegate void SetHandler(object source, object value);
}
