/*
 * Hooks for custom JSON conversion of non-primitive objects, in both directions.
 */
using System;

namespace ZendeNor
{
	public interface IJsonSerializerStrategy
	{
		bool serializeNonPrimitiveObject(object input, out object output);
		object deserializeObject(object value, Type type);
	}
}
