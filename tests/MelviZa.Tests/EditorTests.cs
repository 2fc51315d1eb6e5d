/*
 * The plug-in's menu items and builds, run through the stand-in editor on a copy of the sample project.
 */
using System.IO;
using Xunit;

namespace MelviZa.Tests
{
	public class EditorTests
	{
		[Fact]
		public void menuListsItemsAndValidatesThemByTarget()
		{
			var project = StandIn.newProject();
			// The same item is refused here under the iOS target and runs under the Android target
			// in androidManifestIsMadeByTheMenu.
			var output = StandIn.run( project, "menu; " + StandIn.menu + "Generate AndroidManifest.xml File...", "-buildTarget", "iOS" );
			Assert.Contains( "Tools/prime[31]/Plugin Manager...", output );
			Assert.Contains( "The menu item is disabled: Tools/prime[31]/Generate AndroidManifest.xml File...", output );
		}


		[Fact]
		public void websiteItemBrowsesToItsAddress()
		{
			// A menu item can be run by its number in the listing as well as by its path.
			var output = StandIn.run( StandIn.newProject(), "run 1" );
			Assert.Contains( "http://prime31.com/docs", output );
		}


		[Fact]
		public void demoFoldersBecomeTheSelection()
		{
			var output = StandIn.run( StandIn.newProject(), StandIn.menu + "Select all plugin demo folders..." );
			Assert.Contains( "Assets/Plugins/Sharing/demo", output );
		}


		[Fact]
		public void plistWizardAddsRemovesSavesAndRefusesAnEmptyKey()
		{
			var project = StandIn.newProject();
			// "type" and "click" address controls by the number each gets in drawing order.
			// Adding, removing or reordering a control in the wizard therefore shifts every later
			// number in this script.
			var output = StandIn.run( project, StandIn.menu + "Info.plist additions...; type 4 NSNewKey; type 5 Hello; click 6; click 1; click 7; click 6" );
			Assert.Contains( "You must enter a key", output );
			// The saved file keeps the typed key and ITSAppUsesNonExemptEncryption, and has lost
			// NSCameraUsageDescription.
			var plist = StandIn.read( project, "Assets/Editor/Prime31/plistAdditions.plist" );
			Assert.Contains( "<key>NSNewKey</key>", plist );
			Assert.DoesNotContain( "NSCameraUsageDescription", plist );
			Assert.Contains( "ITSAppUsesNonExemptEncryption", plist );
		}


		[Fact]
		public void androidManifestIsMadeByTheMenu()
		{
			var project = StandIn.newProject();
			var output = StandIn.run( project, StandIn.menu + "Generate AndroidManifest.xml File...", "-buildTarget", "Android" );
			Assert.Contains( "AndroidManifest.xml", output );
			Assert.True( File.Exists( Path.Combine( project, "Assets/Plugins/Android/AndroidManifest.xml" ) ) );
		}


		[Fact]
		public void iosBuildFillsTheXcodeProject()
		{
			var project = StandIn.newProject();
			// The word after the target names the build folder, which is iOSBuild here.
			StandIn.run( project, "build iOS iOSBuild" );
			var pbx = StandIn.read( project, "iOSBuild/Unity-iPhone.xcodeproj/project.pbxproj" );
			// Parsing throws if the post processing left the file unreadable, which fails the test
			// before any text check runs.
			Claunia.PropertyList.PropertyListParser.Parse( Path.Combine( project, "iOSBuild/Unity-iPhone.xcodeproj/project.pbxproj" ) );
			Assert.Contains( "SharingPlugin.m", pbx );
			Assert.Contains( "-fno-objc-arc", pbx );
			// Without the copy toggle, the resource bundle is referenced back in the project's
			// Assets folder rather than copied.
			Assert.Contains( "\"path\" = \"../../Assets/Editor/Prime31/Sharing/SharingResources.bundle\"", pbx );
			Assert.Contains( "\"CLANG_ENABLE_MODULES\" = \"YES\"", pbx );
			Assert.Contains( "NSCameraUsageDescription", StandIn.read( project, "iOSBuild/Info.plist" ) );
		}


		[Fact]
		public void metroBuildEditsTheVisualStudioProject()
		{
			// The project name contains a space, and the build output folder is expected as
			// SampleGame, without it.
			var project = StandIn.newProject( "Sample Game" );
			StandIn.run( project, "build MetroPlayer" );
			Assert.Contains( "internetClient", StandIn.read( project, "MetroPlayerBuild/SampleGame/Package.appxmanifest" ) );
			Assert.Contains( "UIHelper.initialize", StandIn.read( project, "MetroPlayerBuild/SampleGame/App.xaml.cs" ) );
			Assert.True( File.Exists( Path.Combine( project, "MetroPlayerBuild/SampleGame/P31MetroEssentials.dll" ) ) );
		}


		[Fact]
		public void metaGuidsAreRewrittenOnlyAfterYesAndOnlyOnce()
		{
			var project = StandIn.newProject();
			var meta = Path.Combine( project, "Assets/Plugins/P31RestKit.dll.meta" );
			var original = File.ReadAllText( meta );
			// Answering n to the confirmation must leave the .meta text exactly as it was.
			StandIn.run( project, StandIn.menu + "Rewrite .meta file GUIDs for Unity 5; n" );
			Assert.Equal( original, File.ReadAllText( meta ) );

			var output = StandIn.run( project, StandIn.menu + "Rewrite .meta file GUIDs for Unity 5; y; " + StandIn.menu + "Rewrite .meta file GUIDs for Unity 5; y" );
			// The expected GUID is the name-based one made from the URL namespace and the asset
			// path. In the N format its version digit sits at index 12, and it must be 5.
			var guid = ZendeNor.GuidUtility.Create( ZendeNor.GuidUtility.UrlNamespace, "Assets/Plugins/P31RestKit.dll" ).ToString( "N" );
			Assert.Equal( '5', guid[12] );
			Assert.Contains( "guid: " + guid, File.ReadAllText( meta ) );
			// Over two confirmed runs the file is reported only once, so the second run does not
			// report it again.
			Assert.Equal( 1, output.Split( "file: Assets/Plugins/P31RestKit.dll" ).Length - 1 );
		}
	}
}
