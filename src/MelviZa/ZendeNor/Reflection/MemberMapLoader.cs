/*
 * Callback that fills a member map dictionary for a given type.
 */
using System;

namespace ZendeNor.Reflection
{
	public delegate void MemberMapLoader(Type type, SafeDictionary<string, CacheResolver.MemberMap> memberMaps);
}
