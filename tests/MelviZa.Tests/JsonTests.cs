/*
 * The JSON layer that the Plugin Manager and ParseClient read their data through.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZendeNor;

namespace MelviZa.Tests
{
	public class JsonTests
	{
		[Fact]
		public void decodeFillsAManifestsFieldsByName()
		{
			var text = File.ReadAllText( Path.Combine( StandIn.root, "stubs/SampleProject/Assets/Editor/Prime31/PluginManifests/Sharing.json" ) );
			// PluginManifest's fields are filled from the JSON keys with the same names.
			var manifest = Json.decode<PluginManifest>( text, null );
			Assert.Equal( "iOS", manifest.platform );
			Assert.Equal( "101", manifest.itemNumber );
			Assert.Equal( "1.0", manifest.version );
			Assert.Contains( "Assets/Plugins/Sharing", manifest.files );
		}


		[Fact]
		public void objectsAndArraysComeBackAsDictionariesAndListsAndTheOtherKindAsNull()
		{
			var dict = "{ \"n\": 3, \"d\": 1.5, \"b\": true, \"list\": [ { \"s\": \"x\" } ] }".dictionaryFromJson();
			// Whole numbers come back as long and fractions as double, which is why the expected
			// values are written 3L and 1.5.
			Assert.Equal( 3L, dict["n"] );
			Assert.Equal( 1.5, dict["d"] );
			Assert.Equal( true, dict["b"] );
			Assert.Equal( "x", ( (Dictionary<string, object>)( (List<object>)dict["list"] )[0] )["s"] );

			Assert.Equal( 2, "[ 1, \"a\" ]".listFromJson().Count );
			// Text of the other kind, or text that is not JSON, gives null instead of an
			// exception.
			Assert.Null( "[ 1 ]".dictionaryFromJson() );
			Assert.Null( "{ \"a\": 1 }".listFromJson() );
			Assert.Null( "not json".dictionaryFromJson() );
		}


		[Fact]
		public void toJsonWritesNestedValuesThatReadBack()
		{
			// The string holds quotes and a newline, so it reads back equal only if toJson escapes
			// them.
			var source = new Dictionary<string, object> { { "text", "a \"quoted\"\nline" }, { "nested", new Dictionary<string, object> { { "flag", false } } }, { "list", new List<object> { 1, "two" } } };
			// The nested dictionary and the list come back as Dictionary<string, object> and
			// List<object>.
			var back = source.toJson().dictionaryFromJson();
			Assert.Equal( "a \"quoted\"\nline", back["text"] );
			Assert.Equal( false, ( (Dictionary<string, object>)back["nested"] )["flag"] );
			Assert.Equal( "two", ( (List<object>)back["list"] )[1] );
		}
	}
}
