/*
 * Post-build steps: the Xcode post-processor run by hand and its fallback, the Xcode project
 * class, the copy/log toggles, the Android manifest by build and by -executeMethod, and the
 * Windows Phone csproj references.
 */
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using Xunit;

namespace MelviZa.Tests
{
	public class BuildTests
	{
		/// <summary>
		/// Copies the stub iOS player tree into folder, keeping relative paths, and returns the
		/// Unity-iPhone.xcodeproj path inside it. File.Copy throws if a file is already there, so
		/// every call needs a fresh folder.
		/// </summary>
		static string copyXcodePlayer( string folder )
		{
			var source = Path.Combine( StandIn.root, "stubs", "UnityEditor", "Players", "iOS" );
			foreach( var file in Directory.GetFiles( source, "*", SearchOption.AllDirectories ) )
			{
				var target = Path.Combine( folder, Path.GetRelativePath( source, file ) );
				Directory.CreateDirectory( Path.GetDirectoryName( target ) );
				File.Copy( file, target );
			}
			return Path.Combine( folder, "Unity-iPhone.xcodeproj" );
		}


		[Fact]
		public void manualPostProcessorSkipsACancelledPanelAndFallsBackWhenTheProjectFails()
		{
			var project = StandIn.newProject();
			var xcodeProject = copyXcodePlayer( Path.Combine( project, "Xcode" ) );
			var empty = Directory.CreateDirectory( Path.Combine( project, "Empty", "Unity-iPhone.xcodeproj" ) ).FullName;
			// StandIn.run turns each "; " into a line break, so "run 5; ; run 5" sends an empty
			// answer line between the two runs. The three runs of item 5 answer with an empty
			// line, an .xcodeproj folder with nothing in it, and the copied player project.
			var output = StandIn.run( project, "run 5; ; run 5; " + empty + "; run 5; " + xcodeProject, "-buildTarget", "iOS" );

			// Splitting on the text and subtracting one counts how often it occurs, so exactly two
			// of the three runs print it.
			Assert.Equal( 2, output.Split( "Executing Examplesoft post processor" ).Length - 1 );
			Assert.Contains( "falling back to the Unity Xcode post processor", output );
			Assert.Contains( "Executing prime[31] post processor", output );
			var pbx = File.ReadAllText( Path.Combine( xcodeProject, "project.pbxproj" ) );
			Assert.Contains( "SharingPlugin.m", pbx );
			Assert.Contains( "\"CLANG_ENABLE_MODULES\" = \"YES\"", pbx );
		}


		[Fact]
		public void xcodeProjectKeepsExistingBuildValuesAndKnowsItsDylibs()
		{
			// The parent of a new project is its own fresh temporary folder, so this Xcode copy
			// meets no earlier test's files.
			var folder = Path.Combine( Path.GetDirectoryName( StandIn.newProject() ), "Xcode" );
			var file = Path.Combine( copyXcodePlayer( folder ), "project.pbxproj" );
			var project = new Prime31.Xcode.PBXProject();
			project.ReadFromFile( file );
			var targets = new[] { project.TargetGuidByName( Prime31.Xcode.PBXProject.GetUnityTargetName() ), project.TargetGuidByName( Prime31.Xcode.PBXProject.GetUnityTestTargetName() ) };

			Assert.False( project.HasDylib( "libz.tbd" ) );
			project.AddDylibToProject( targets, "libz.tbd" );
			Assert.True( project.HasDylib( "libz.tbd" ) );
			// The same flag is added twice so the assertions below can check that a repeated add
			// leaves one copy.
			project.AddBuildProperty( targets, "OTHER_LDFLAGS", "-ObjC" );
			project.AddBuildProperty( targets, "OTHER_LDFLAGS", "-ObjC" );
			project.WriteToFile( file );

			// The written file is parsed back, so the checks see the saved text and not
			// PBXProject's state in memory. The two GUIDs are build configurations in the copied
			// stub project.
			var objects = (NSDictionary)( (NSDictionary)PropertyListParser.Parse( file ) )["objects"];
			NSObject flags( string config ) => ( (NSDictionary)( (NSDictionary)objects[config] )["buildSettings"] )["OTHER_LDFLAGS"];
			// The first configuration keeps its existing flag ahead of the new one and has -ObjC
			// only once. The second ends up holding just -ObjC.
			Assert.Equal( new[] { "-weak_framework CoreMotion", "-ObjC" }, ( (NSArray)flags( "A10000000000000000000012" ) ).Select( f => f.ToString() ) );
			Assert.Equal( "-ObjC", flags( "A10000000000000000000022" ).ToString() );
			// There is one file reference for usr/lib/libz.tbd, although the dylib was added to
			// two targets.
			Assert.Single( objects.Values.OfType<NSDictionary>(), o => o.ContainsKey( "path" ) && o["path"].ToString() == "usr/lib/libz.tbd" );
		}


		[Fact]
		public void togglesCopyPluginFilesAndLogInDetail()
		{
			var project = StandIn.newProject();
			var output = StandIn.run( project, "run Tools/prime[31]/Copy Plugin Files Into Xcode project/Enable for Project; run Tools/prime[31]/High Detail Logs for New Build System/Enable for Project; menu; build iOS" );
			// After enabling, the listing puts an asterisk on item 8, the Disable entry, and none
			// on item 7, the Enable entry.
			Assert.Contains( "  8 * Tools/prime[31]/Copy Plugin Files Into Xcode project/Disable for Project", output );
			Assert.Contains( "  7   Tools/prime[31]/Copy Plugin Files Into Xcode project/Enable for Project", output );
			Assert.Contains( "adding framework: Social.framework", output );
			// With copying on, the plugin source lands in the build folder, and the Xcode project
			// refers to it there by a path under Sharing.
			Assert.True( File.Exists( Path.Combine( project, "iOSBuild/Sharing/SharingPlugin.m" ) ) );
			Assert.Contains( "\"path\" = \"Sharing/SharingPlugin.m\"", StandIn.read( project, "iOSBuild/Unity-iPhone.xcodeproj/project.pbxproj" ) );
		}


		[Fact]
		public void openXcodeProjectHandsTheBuiltProjectToOpen()
		{
			var project = StandIn.newProject();
			var output = StandIn.run( project, "run 6; build iOS; run 6", "-buildTarget", "iOS" );
			var beforeBuild = output.Substring( 0, output.IndexOf( "> build iOS" ) );
			Assert.DoesNotContain( "Unity-iPhone.xcodeproj", beforeBuild );
			Assert.Contains( "URL " + Path.Combine( project, "iOSBuild", "Unity-iPhone.xcodeproj" ), output );
		}


		[Fact]
		public void androidBuildsCreateAMissingManifestAndKeepAnExistingOne()
		{
			var project = StandIn.newProject();
			var manifest = Path.Combine( project, "Assets/Plugins/Android/AndroidManifest.xml" );
			var output = StandIn.run( project, "build Android" );
			Assert.Contains( "Automatically creating it now", output );
			Assert.Contains( "android.intent.action.MAIN", File.ReadAllText( manifest ) );

			// Replacing the generated manifest with a marker shows whether the next build writes
			// over it.
			File.WriteAllText( manifest, "<manifest/>" );
			// The script is empty, so the build comes from -executeMethod alone, and the run reads
			// only its quit line.
			output = StandIn.run( project, "", "-executeMethod", "Builder.BuildAndroidSampleApp" );
			Assert.Contains( "Build finished: " + Path.Combine( project, "Sample.apk" ), output );
			Assert.Equal( "<manifest/>", File.ReadAllText( manifest ) );
		}


		[Fact]
		public void winPhoneReferencesAreAddedOnce()
		{
			var project = StandIn.newProject();
			var build = Path.Combine( project, "WP8Build" );
			Directory.CreateDirectory( build );
			File.Copy( Path.Combine( StandIn.root, "stubs/UnityEditor/Players/MetroPlayer/Product/Product.csproj" ), Path.Combine( build, "Product.csproj" ) );
			UnityEngine.Application.dataPath = Path.Combine( project, "Assets" );
			UnityEditor.StandInEditor.projectPath = project;

			new ZendeNor.VSProjectEditor( build ).processWinPhone();
			new ZendeNor.VSProjectEditor( build ).processWinPhone();

			var csproj = File.ReadAllText( Path.Combine( build, "Product.csproj" ) );
			// Skip(1) after the split leaves one piece per occurrence, so Single asserts exactly
			// one Include of each reference after two passes.
			Assert.Single( csproj.Split( "Include=\"P31WinPhoneAds\"" ).Skip( 1 ) );
			Assert.Single( csproj.Split( "Include=\"Microsoft.Advertising.Mobile\"" ).Skip( 1 ) );
		}
	}
}
