/*
 * The Plugin Manager, the tools update and the up-to-date check against the store stand-in,
 * driven through the stand-in editor as a user drives them; updateUser through ParseClient itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using ZendeNor;

namespace MelviZa.Tests
{
	public class PluginManagerTests
	{
		[Fact]
		public void configLoadsIntoLoginAndAnUnreachableServiceShowsTheError()
		{
			var project = StandIn.newProject();
			// Item 12 opens the Plugin Manager. With the shared store reachable, the login form
			// with its Create Account button is drawn after the wait.
			Assert.Contains( "<Create Account>", StandIn.run( project, "run 12; wait 2" ) );

			// This points the runs at an address where the config fetch fails. The finally block
			// clears it so later runs talk to the shared store again.
			Store.serviceUrl = "http://127.0.0.1:9";
			try
			{
				var output = StandIn.run( project, "run 12; wait 2" );
				Assert.Contains( "Error Fetching Config Data", output );
				Assert.Contains( "Failed to fetch config data", output );
				Assert.DoesNotContain( "<Create Account>", output );
			}
			finally
			{
				Store.serviceUrl = null;
			}
		}


		[Fact]
		public void createAccountRefusesBadInputLocallyAndASecondAccountForTheEmail()
		{
			var project = StandIn.newProject();
			var email = Store.newEmail();
			// There are four attempts in one session: a malformed email, a three-character
			// password, a valid pair that creates the account, and the same pair again for an
			// email that now has an account.
			var output = StandIn.run( project, "run 12; wait 2; type 1 nobody; type 2 " + Store.password + "; click 4; type 1 " + email + "; type 2 abc; click 4; type 2 " + Store.password + "; click 4; type 2 " + Store.password + "; click 4" );
			Assert.Contains( "You must enter a valid email address", output );
			Assert.Contains( "Your password is too short", output );
			Assert.Contains( "Account Created", output );
			Assert.Contains( "There was a problem creating the user account", output );
			Assert.DoesNotContain( "Invalid GUILayout state", output );
			// The created email is kept in the project's EditorPrefs file.
			Assert.Contains( email, StandIn.read( project, "Library/EditorPrefs.json" ) );
		}


		[Fact]
		public void loginNeedsAVerifiedEmailAndTheRightPasswordAndLogoutReturns()
		{
			var project = StandIn.newProject();
			var email = Store.newEmail();
			// Login with empty fields is refused locally. After the account is created, login
			// fails because its email has not been verified.
			var output = StandIn.run( project, "run 12; wait 2; click 3; type 1 " + email + "; type 2 " + Store.password + "; click 4; type 2 " + Store.password + "; click 3; wait 2" );
			Assert.Contains( "You must enter a valid email address", output );
			Assert.DoesNotContain( "Invalid GUILayout state", output );
			Assert.Contains( "You have not verified your email address", output );

			Store.verify( email );
			// Only the password is typed, so the email field must hold the address kept from the
			// earlier run. That makes the service, not the local check, refuse the login.
			output = StandIn.run( project, "run 12; wait 2; type 2 wrong-password; enter; wait 2" );
			Assert.Contains( "Error Logging In", output );
			Assert.Contains( "invalid login parameters", output );

			output = StandIn.run( project, Store.login( email ) + "; click 3" );
			Assert.Contains( "<Logout>", output );
			// After Logout, the last control drawn before quit is the Reset Password button.
			Assert.EndsWith( "<Reset Password>", output.Substring( 0, output.LastIndexOf( "> quit" ) ).TrimEnd() );
		}


		[Fact]
		public void passwordResetKnowsOnlyExistingEmails()
		{
			var project = StandIn.newProject();
			var email = Store.account( project );
			// There are three resets: a malformed email is refused locally, a known email gets the
			// link, and an unknown one is refused by the service.
			var output = StandIn.run( project, "run 12; wait 2; type 1 nobody; click 5; type 1 " + email + "; click 5; wait 2; type 1 unknown@example.com; click 5; wait 2" );
			Assert.Contains( "You must enter a valid email address", output );
			Assert.DoesNotContain( "Invalid GUILayout state", output );
			Assert.Contains( "A link was sent to your email address", output );
			Assert.Contains( "There was a problem resetting your password", output );
		}


		[Fact]
		public void purchasedListIsEmptyUntilAPurchaseThenImportsAndDownloads()
		{
			var project = StandIn.newProject();
			File.Delete( Path.Combine( project, "Assets/Editor/Prime31/PluginManifests/Ads.json" ) );
			var email = Store.account( project );
			var output = StandIn.run( project, Store.login( email ) + "; click 4" );
			Assert.DoesNotContain( "<Import>", output );
			Assert.Contains( "OpenURL: https://prime31.example/pluginManager/", output );

			Store.server.recordPurchase( email, "202" );
			// StandIn.run sets HOME to the folder that holds the project, so the download is
			// expected in a Desktop folder there, which is created before the run.
			var desktop = Directory.CreateDirectory( Path.Combine( Path.GetDirectoryName( project ), "Desktop" ) ).FullName;
			output = StandIn.run( project, Store.login( email ) + "; click 3; y; click 4" );
			Assert.Contains( "Android Ads (2.0)", output );
			Assert.Contains( "Imported 2 items.", output );
			Assert.Contains( "The plugin was downloaded to your desktop folder.", output );
			Assert.True( File.Exists( Path.Combine( project, "Assets/Plugins/Sharing/SharingReadme.txt" ) ) );
			Assert.True( File.Exists( Path.Combine( desktop, "AdsAndroid_2.0.unitypackage" ) ) );
		}


		[Fact]
		public void installedTabUpdatesAndUninstallsAfterTheConfirmKeepingSharedFiles()
		{
			var project = StandIn.newProject();
			var email = Store.account( project );
			// Answering n to the uninstall confirmation leaves the Sharing folder in place.
			var output = StandIn.run( project, Store.login( email ) + "; click 2; click 5; n" );
			Assert.Contains( "Sharing  installed: 1.0  latest: 1.1", output );
			Assert.True( Directory.Exists( Path.Combine( project, "Assets/Plugins/Sharing" ) ) );

			output = StandIn.run( project, Store.login( email ) + "; click 2; click 4; y; click 5; y" );
			Assert.Contains( "Imported 2 items.", output );
			// Only the output after the last echoed answer "< y" is checked, so Sharing must be
			// missing from the list drawn after the uninstall.
			Assert.DoesNotContain( "Sharing  installed", output.Substring( output.LastIndexOf( "< y" ) ) );
			Assert.False( Directory.Exists( Path.Combine( project, "Assets/Plugins/Sharing" ) ) );
			Assert.False( File.Exists( Path.Combine( project, "Assets/Editor/Prime31/PluginManifests/Sharing.json" ) ) );
			Assert.True( File.Exists( Path.Combine( project, "Assets/Plugins/P31RestKit.dll" ) ) );
		}


		[Fact]
		public void toolsUpdateDownloadsAndImportsThePackage()
		{
			var project = StandIn.newProject();
			// Two answers follow the menu item, n and then y, for the prompts the update shows in
			// turn.
			var output = StandIn.run( project, StandIn.menu + "Update prime[31] tools...; n; y" );
			Assert.Contains( "Imported 1 items.", output );
			Assert.True( File.Exists( Path.Combine( project, "Assets/Editor/Prime31/ToolsReadme.txt" ) ) );
		}


		[Fact]
		public void newerToolsVersionWarnsOnceInEightHours()
		{
			var project = StandIn.newProject();
			var data = Directory.CreateDirectory( Path.Combine( Path.GetDirectoryName( project ), "StoreData" ) ).FullName;
			File.WriteAllText( Path.Combine( data, "menuItemVersion.txt" ), "9.0.0.0" );
			using( var store = Store.start( data ) )
			{
				Store.serviceUrl = store.baseUrl;
				try
				{
					Assert.Contains( "newer version of the evvotra tools", StandIn.run( project, "run 1" ) );
					// The second run uses the same project and HOME and must not warn again, so
					// the first warning's effect has to outlast its run.
					Assert.DoesNotContain( "newer version", StandIn.run( project, "run 1; build iOS" ) );
				}
				finally
				{
					Store.serviceUrl = null;
				}
			}
		}


		[Fact]
		public void updateUserReachesTheServiceWithTheSessionAndReturnsItsError()
		{
			// ParseClient runs in this test process, so the service settings go into this
			// process's environment.
			Environment.SetEnvironmentVariable( "PLUGIN_SERVICE_URL", Store.server.baseUrl );
			Environment.SetEnvironmentVariable( "PLUGIN_SERVICE_SECRET", Store.secret );
			var email = Store.newEmail();
			LoginResponse login = null;
			// "pending" marks a result that has not arrived yet, because null is the success value
			// passed to updateUser's callback.
			string updated = "pending", refused = "pending";

			// Each step starts inside the previous step's callback: fetch the config, create the
			// user, verify it, then log in. These callbacks run only while pump calls tick.
			ParseClient.fetchConfig( error => ParseClient.createUser( email, Store.password, created =>
			{
				Store.verify( email );
				ParseClient.loginUser( email, Store.password, ( loginError, response ) => login = response );
			} ) );
			pump( () => login != null );
			ParseClient.updateUser( login.objectId, new Dictionary<string, object> { { "password", "changed-password" } }, error => updated = error );
			// No user has this objectId, so the service's error is expected to contain 404.
			ParseClient.updateUser( "unknown", new Dictionary<string, object> { { "email", "x@example.com" } }, error => refused = error );
			pump( () => updated != "pending" && refused != "pending" );

			Assert.Null( updated );
			Assert.Contains( "404", refused );
			LoginResponse relogin = null;
			// Logging in with the new password shows the update took effect, and the account is
			// still verified.
			ParseClient.loginUser( email, "changed-password", ( loginError, response ) => relogin = response );
			pump( () => relogin != null );
			Assert.True( relogin.emailVerified );
		}


		/// <summary>Runs ParseClient's completed requests on this thread, as the editor's update does, until done.</summary>
		static void pump( Func<bool> done )
		{
			// At most 200 rounds of 50 ms each, about ten seconds, run before the assertion below
			// fails.
			for( var i = 0; i < 200 && !done(); i++ )
			{
				ParseClient.tick();
				Thread.Sleep( 50 );
			}
			Assert.True( done() );
		}
	}
}
