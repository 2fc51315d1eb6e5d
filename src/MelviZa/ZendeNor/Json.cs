/*
 * Decodes JSON text into a typed object: the text is parsed into plain values, which a serializer
 * strategy then turns into the requested type; a null strategy means the default one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZendeNor.Reflection;

namespace ZendeNor
{
	public static class Json
	{
		/// <summary>
		/// A single shared strategy, so its member-map cache lasts for the whole run.
		/// </summary>
		static readonly IJsonSerializerStrategy _defaultStrategy = new DefaultJsonSerializerStrategy();


		public static T decode<T>( string json, IJsonSerializerStrategy strategy )
		{
			// Text that fails to parse comes back null from parse, which deserializeObject turns
			// into default(T): null for classes, a zeroed value for structs.
			return (T)( strategy ?? _defaultStrategy ).deserializeObject( JsonExtensions.parse( json ), typeof( T ) );
		}
	}


	/// <summary>
	/// Maps JSON objects onto the public fields of a type by name, and those fields back into a
	/// dictionary.
	/// </summary>
	public class DefaultJsonSerializerStrategy : IJsonSerializerStrategy
	{
		readonly CacheResolver _cacheResolver = new CacheResolver( loadMembers );


		/// <summary>
		/// Only public instance fields are mapped, by their exact name; properties and non-public
		/// fields are ignored both ways.
		/// </summary>
		static void loadMembers( Type type, SafeDictionary<string, CacheResolver.MemberMap> memberMaps )
		{
			foreach( var field in type.GetFields( BindingFlags.Public | BindingFlags.Instance ) )
				memberMaps.Add( field.Name, new CacheResolver.MemberMap( field ) );
		}


		public bool serializeNonPrimitiveObject( object input, out object output )
		{
			var dict = new Dictionary<string, object>();
			foreach( var field in input.GetType().GetFields( BindingFlags.Public | BindingFlags.Instance ) )
			{
				CacheResolver.MemberMap map;
				// With the default loader both sets are the same public fields, so every public
				// field goes in with its raw value, not converted further.
				if( _cacheResolver.LoadMaps( input.GetType() ).TryGetValue( field.Name, out map ) )
					dict[field.Name] = map.Getter( input );
			}
			output = dict;
			return true;
		}


		public object deserializeObject( object value, Type type )
		{
			if( value == null )
				return type.IsValueType ? Activator.CreateInstance( type ) : null;
			// A value already of the type is returned as it is, unless it is a parsed dictionary
			// or list, which needs rebuilding; a long requested as object comes back unchanged.
			if( type.IsInstanceOfType( value ) && !( value is IDictionary ) && !( value is IList ) )
				return value;
			if( type == typeof( string ) )
				return value.ToString();
			if( type.IsPrimitive || type == typeof( decimal ) )
				return Convert.ChangeType( value, type, System.Globalization.CultureInfo.InvariantCulture );
			if( type.IsEnum )
				return Enum.Parse( type, value.ToString(), true );

			var list = value as List<object>;
			if( list != null && type.IsArray )
			{
				var array = Array.CreateInstance( type.GetElementType(), list.Count );
				for( var i = 0; i < list.Count; i++ )
					array.SetValue( deserializeObject( list[i], type.GetElementType() ), i );
				return array;
			}
			// Only List<T> itself is built from an array; other collection types get the parsed
			// list when it already fits them, otherwise null.
			if( list != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof( List<> ) )
			{
				var typed = (IList)Activator.CreateInstance( type );
				foreach( var item in list )
					typed.Add( deserializeObject( item, type.GetGenericArguments()[0] ) );
				return typed;
			}

			var dict = value as Dictionary<string, object>;
			if( dict == null )
				return type.IsInstanceOfType( value ) ? value : null;
			if( type.IsInstanceOfType( dict ) )
				return dict;

			// true allows a non-public parameterless constructor; a type without any parameterless
			// constructor throws MissingMethodException.
			var result = Activator.CreateInstance( type, true );
			var maps = _cacheResolver.LoadMaps( type );
			foreach( var pair in dict )
			{
				CacheResolver.MemberMap map;
				// JSON keys with no matching field are skipped, and fields absent from the JSON
				// keep their constructed values: a manifest without files keeps its empty files
				// list.
				if( maps.TryGetValue( pair.Key, out map ) )
					map.Setter( result, deserializeObject( pair.Value, map.Type ) );
			}
			return result;
		}
	}
}
