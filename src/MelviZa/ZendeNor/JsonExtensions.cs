/*
 * JSON text to and from the plain values that the plug-in passes around: objects as
 * Dictionary<string,object>, arrays as List<object>, true/false as bool, numbers as long or double.
 * System.Text.Json does the parsing and the writing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZendeNor
{
	public static class JsonExtensions
	{
		/// <summary>
		/// The object that the text holds, or null when it is not a JSON object.
		/// </summary>
		public static Dictionary<string, object> dictionaryFromJson( this string json )
		{
			return parse( json ) as Dictionary<string, object>;
		}


		/// <summary>
		/// The array that the text holds, or null when it is not a JSON array.
		/// </summary>
		public static List<object> listFromJson( this string json )
		{
			return parse( json ) as List<object>;
		}


		public static string toJson( this Dictionary<string, object> dict )
		{
			return JsonSerializer.Serialize( dict );
		}


		internal static object parse( string json )
		{
			try
			{
				using( var document = JsonDocument.Parse( json ) )
					return valueOf( document.RootElement );
			}
			catch( JsonException )
			{
				return null;
			}
		}


		static object valueOf( JsonElement element )
		{
			switch( element.ValueKind )
			{
				case JsonValueKind.Object:
					return element.EnumerateObject().ToDictionary( p => p.Name, p => valueOf( p.Value ) );
				case JsonValueKind.Array:
					return element.EnumerateArray().Select( valueOf ).ToList();
				case JsonValueKind.String:
					return element.GetString();
				case JsonValueKind.Number:
					long number;
					return element.TryGetInt64( out number ) ? (object)number : element.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}
	}
}
