/*
 * Caches, per type, a map from member name to its getter and setter, filled once by the
 * MemberMapLoader that the resolver is given.
 */
using System;
using System.Reflection;

namespace ZendeNor.Reflection
{
	public class CacheResolver
	{
		readonly MemberMapLoader _memberMapLoader;
		readonly SafeDictionary<Type, SafeDictionary<string, MemberMap>> _memberMapsCache = new SafeDictionary<Type, SafeDictionary<string, MemberMap>>();


		public CacheResolver( MemberMapLoader memberMapLoader )
		{
			_memberMapLoader = memberMapLoader;
		}


		public SafeDictionary<string, MemberMap> LoadMaps( Type type )
		{
			SafeDictionary<string, MemberMap> maps;
			// Lookup and fill are two separately locked steps, so two threads missing the same
			// type at once may both run the loader, and the later Add replaces the earlier map.
			if( !_memberMapsCache.TryGetValue( type, out maps ) )
			{
				maps = new SafeDictionary<string, MemberMap>();
				_memberMapLoader( type, maps );
				_memberMapsCache.Add( type, maps );
			}
			return maps;
		}


		public class MemberMap
		{
			public readonly MemberInfo MemberInfo;
			public readonly Type Type;
			public readonly GetHandler Getter;
			public readonly SetHandler Setter;


			/// <summary>
			/// Every get and set goes through FieldInfo reflection, and SetValue throws
			/// ArgumentException for a value not of the field's type, so callers convert to Type
			/// first.
			/// </summary>
			public MemberMap( FieldInfo fieldInfo )
			{
				MemberInfo = fieldInfo;
				Type = fieldInfo.FieldType;
				Getter = source => fieldInfo.GetValue( source );
				Setter = ( source, value ) => fieldInfo.SetValue( source, value );
			}
		}
	}
}
