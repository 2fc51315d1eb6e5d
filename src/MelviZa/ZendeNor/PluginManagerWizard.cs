/*
 * Drives a store-account editor window through three states. While Loading it fetches remote
 * config; in Login it collects the email and password; after a verified, valid login it moves to
 * Plugins and shows purchased plugins and installed plugin manifests. Network calls go through
 * ParseClient with callbacks that clear _busyWithRequest, change _state and call Repaint, and
 * OnInspectorUpdate advances ParseClient through tick. Purchased items from the server and
 * manifests read from disk are merged by updateInstalledPluginDataAfterServerPluginFetch, which
 * flags owned-and-installed items so the purchase tab hides them. Packages are downloaded
 * synchronously and then either imported or saved to the desktop.
 */
using UnityEngine;
using UnityEditor;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;


namespace ZendeNor
{
	public class PluginManagerWizard : ScriptableWizard
	{
		/// <summary>
		/// Used as both minSize and maxSize, so the window is fixed at 300 by 230 while loading or
		/// logging in; logout and a failed plugin fetch put this size back.
		/// </summary>
		private static Vector2 LOGIN_SCREEN_SIZE = new Vector2( 300f, 230 );

		/// <summary>
		/// Loading moves to Login only when fetchConfig succeeds, and Login moves to Plugins only
		/// after a verified login that returns a valid response.
		/// </summary>
		[System.Serializable]
		public enum AccountWizardState
		{
			Loading,
			Login,
			Plugins
		}

		private string _loadingText = "Loading...";
		private AccountWizardState _state = AccountWizardState.Loading;
		/// <summary>
		/// True while a create, login, reset or purchased plugin list request is pending. It disables
		/// the whole login form, shows the loading label of the purchased tab and is cleared inside
		/// each request callback.
		/// </summary>
		private bool _busyWithRequest;
		/// <summary>
		/// True shows the purchased-plugins tab and false shows the installed-plugins tab.
		/// </summary>
		private bool _classicToggle = true;

		/// <summary>
		/// Holds the successful login response; its objectId identifies the user when the purchased
		/// plugin list is requested.
		/// </summary>
		[SerializeField] private LoginResponse _userInfo;
		/// <summary>
		/// Purchased plugins from the server; entries flagged isInstalled are hidden from the
		/// purchase tab.
		/// </summary>
		[SerializeField] private List<PluginItem> _pluginItems = new List<PluginItem>();
		/// <summary>
		/// Manifests read from disk, kept sorted by platform and then by plugin name.
		/// </summary>
		[SerializeField] private List<PluginManifest> _installedPlugins = new List<PluginManifest>();
		private Vector2 _scrollPosition;

		#region EditorPrefs keys

		/// <summary>
		/// EditorPrefs key under which the last used email is stored after account creation or
		/// login, and from which OnEnable reads it back.
		/// </summary>
		private const string EMAIL_PREFS_KEY = "P31EmailAddressKey";
		[SerializeField] private string _email = string.Empty;
		/// <summary>
		/// Not serialized, and emptied after a successful account creation or login, so the
		/// password does not outlive the request.
		/// </summary>
		private string _password = string.Empty;

		#endregion


		public PluginManagerWizard()
		{
		}


		public static void showWindow()
		{
			// GetWindow reuses an open instance, so the fixed size and config fetch below only
			// happen while that window is still in Loading. Calling this again after a failed
			// config fetch therefore retries it.
			var window = (PluginManagerWizard)EditorWindow.GetWindow( typeof( PluginManagerWizard ), false, "prime[31] Plugins", true );
			if( window._state == AccountWizardState.Loading )
			{
				window.minSize = LOGIN_SCREEN_SIZE;
				window.maxSize = LOGIN_SCREEN_SIZE;

				window.fetchConfig();
			}
		}


		void OnGUI()
		{
			switch( _state )
			{
				case AccountWizardState.Loading:
					loadingGUI();
					break;
				case AccountWizardState.Login:
					loginOrCreateAccountGUI();
					break;
				case AccountWizardState.Plugins:
					// the classic/installed tabs
					GUILayout.BeginHorizontal( EditorStyles.toolbar, GUILayout.ExpandWidth( true ) );
					// The two toggles act as a radio pair. The second is drawn with the inverted
					// flag and its result is inverted back, so exactly one tab shows as selected
					// and a click on either button flips the flag.
					_classicToggle = GUILayout.Toggle( _classicToggle, "Classic Plugin Manager", EditorStyles.toolbarButton );
					_classicToggle = !GUILayout.Toggle( !_classicToggle, "Installed Plugins", EditorStyles.toolbarButton );
					GUILayout.EndHorizontal();


					if( _classicToggle )
						pluginGUI();
					else
						installedPluginsGUI();
					break;
			}

		}


		private void loadingGUI()
		{
			EditorGUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			EditorGUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			EditorGUILayout.LabelField( _loadingText, GUILayout.ExpandWidth( true ) );
			GUILayout.FlexibleSpace();
			EditorGUILayout.EndHorizontal();
			GUILayout.FlexibleSpace();
			EditorGUILayout.EndVertical();
		}


		/// <summary>
		/// Input is checked locally before any request is sent. Login and account creation need an
		/// email containing "@" and a password of at least 5 characters, so "abcd" is rejected; a
		/// reset needs only the email.
		/// </summary>
		private void loginOrCreateAccountGUI()
		{
			EditorGUI.BeginDisabledGroup( _busyWithRequest );

			GUILayout.FlexibleSpace();
			EditorGUILayout.BeginVertical();
			EditorGUILayout.BeginHorizontal();
			GUI.SetNextControlName( "EmailAddress" );
			EditorGUILayout.LabelField( "Email Address:", GUILayout.Width( 100 ) );
			_email = EditorGUILayout.TextField( _email, GUILayout.Width( 180 ) );
			EditorGUILayout.EndHorizontal();

			EditorGUILayout.BeginHorizontal();
			EditorGUILayout.LabelField( "Password:", GUILayout.Width( 100 ) );

			// if the user pressed enter while the password field had focus they are trying to login
			bool shouldLoginNow = false;
			// Enter counts as a Login click only when the focused control is the field named
			// "Password" by SetNextControlName below, so Enter in the email field does nothing.
			if( Event.current.type == EventType.KeyDown && ( Event.current.keyCode == KeyCode.KeypadEnter || Event.current.keyCode == KeyCode.Return ) )
			{
				if( GUI.GetNameOfFocusedControl() == "Password" )
					shouldLoginNow = true;
			}
			GUI.SetNextControlName( "Password" );
			_password = EditorGUILayout.PasswordField( _password, GUILayout.Width( 180 ) );
			EditorGUILayout.EndHorizontal();

			GUILayout.Space( 40 );

			// The same checks are repeated for each button; a failed check shows a dialog and
			// leaves this pass early, ending the groups that are still open.
			if( GUILayout.Button( "Login" ) || shouldLoginNow )
			{
				if( _email.Length == 0 || !_email.Contains( "@" ) )
				{
					EditorUtility.DisplayDialog( "Error", "You must enter a valid email address", "Close" );
					EditorGUILayout.EndVertical();
					EditorGUI.EndDisabledGroup();
					return;
				}

				if( _password.Length < 5 )
				{
					EditorUtility.DisplayDialog( "Error", "Your password is too short. It must be at least 5 characters.", "Close" );
					EditorGUILayout.EndVertical();
					EditorGUI.EndDisabledGroup();
					return;
				}

				doLogin();
			}

			GUILayout.Space( 10 );

			EditorGUILayout.HelpBox( "When creating your account be sure to use the email address that you have on file with PayPal. Only create one account! You can link additional " +
									 "PayPal accounts once you are logged in.", MessageType.Info, true );

			GUILayout.Space( 10 );

			EditorGUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			if( GUILayout.Button( "Create Account", GUILayout.Width( 100 ) ) )
			{
				if( _email.Length == 0 || !_email.Contains( "@" ) )
				{
					EditorUtility.DisplayDialog( "Error", "You must enter a valid email address", "Close" );
					EditorGUILayout.EndHorizontal();
					EditorGUILayout.EndVertical();
					EditorGUI.EndDisabledGroup();
					return;
				}

				if( _password.Length < 5 )
				{
					EditorUtility.DisplayDialog( "Error", "Your password is too short. It must be at least 5 characters.", "Close" );
					EditorGUILayout.EndHorizontal();
					EditorGUILayout.EndVertical();
					EditorGUI.EndDisabledGroup();
					return;
				}

				createAccount();
			}

			GUILayout.FlexibleSpace();
			if( GUILayout.Button( "Reset Password", GUILayout.Width( 100 ) ) )
			{
				if( _email.Length == 0 || !_email.Contains( "@" ) )
				{
					EditorUtility.DisplayDialog( "Error", "You must enter a valid email address", "Close" );
					EditorGUILayout.EndHorizontal();
					EditorGUILayout.EndVertical();
					EditorGUI.EndDisabledGroup();
					return;
				}

				doResetPasswordRequest();
			}
			GUILayout.FlexibleSpace();

			EditorGUILayout.EndHorizontal();


			EditorGUILayout.EndVertical();
			GUILayout.FlexibleSpace();

			EditorGUI.EndDisabledGroup();
		}


		private void pluginGUI()
		{
			EditorGUILayout.BeginVertical();

			EditorGUILayout.HelpBox( "This list contains all the plugins purchased with the account you logged in with that are not currently in your project. Use the 'Installed Plugins' tab to " +
									 "see any plugins that are currently installed and to update any installed plugins.\r\n\r\nAny plugins that use our new build system will have the current version after the " +
									 "plugin name. All others will have the latest update release date.", MessageType.None, true );
			GUILayout.Space( 20 );

			if( _busyWithRequest )
				GUILayout.Label( "Loading plugins..." );

			_scrollPosition = EditorGUILayout.BeginScrollView( _scrollPosition );
			foreach( var plugin in _pluginItems )
			{
				// isInstalled is set only by updateInstalledPluginDataAfterServerPluginFetch, so
				// an item stays listed here until a matching manifest has been merged.
				if( !plugin.isInstalled )
					pluginEditorItemGUI( plugin );
			}
			GUILayout.Space( 20 );

			// Logout drops the purchased list and shrinks the window back to the login size; the
			// email field keeps its value.
			if( GUILayout.Button( "Logout" ) )
			{
				GUI.FocusControl( "EmailAddress" );
				_state = AccountWizardState.Login;
				_pluginItems.Clear();
				minSize = LOGIN_SCREEN_SIZE;
				maxSize = LOGIN_SCREEN_SIZE;
			}

			if( GUILayout.Button( "Link Additional PayPal Account" ) )
				Application.OpenURL( "https://prime31.example/pluginManager/" );


			GUILayout.Space( 20 );
			EditorGUILayout.EndScrollView();
			EditorGUILayout.EndVertical();
		}


		private void installedPluginsGUI()
		{
			EditorGUILayout.BeginVertical();

			EditorGUILayout.HelpBox( "Any plugins updated on or after December 2014 will have our new system in place and will appear here. The new system lets us accurately know exactly which plugins " +
									 "and versions are installed and it provides an uninstall mechanism.\r\n\r\nDo note that uninstalling will not remove any shared files/folders to avoid " +
									 "breaking other plugins that use the shared files.", MessageType.None, true );
			GUILayout.Space( 20 );

			_scrollPosition = EditorGUILayout.BeginScrollView( _scrollPosition );
			bool shouldRefresh = false;
			string platform = null;

			// A header is drawn whenever the platform differs from the previous manifest's
			// platform. Because fetchInstalledPlugins sorts by platform first, each platform gets
			// a single header.
			foreach( var plugin in _installedPlugins )
			{
				if( platform == null || platform != plugin.platform )
				{
					GUILayout.Space( 20 );

					var style = new GUIStyle( EditorStyles.toolbarButton );
					style.normal.textColor = Color.white;
					style.fontSize = 14;
					style.fixedHeight = 22f;

					GUILayout.Box( plugin.platform + " Plugins", style );

					platform = plugin.platform;
				}

				// A true return from a manifest's onGUI only sets a flag here. The reload runs
				// after the loop because fetchInstalledPlugins clears and replaces
				// _installedPlugins, which would break the enumeration in progress.
				if( plugin.onGUI() )
					shouldRefresh = true;
			}

			GUILayout.Space( 20 );
			if( shouldRefresh || GUILayout.Button( "Reload Installed Plugins" ) )
				fetchInstalledPlugins();

			EditorGUILayout.EndScrollView();
			EditorGUILayout.EndVertical();
		}


		private void pluginEditorItemGUI( PluginItem plugin )
		{
			EditorGUILayout.BeginHorizontal();
			// Shows latestVersion when the server supplied one and the release date string
			// otherwise, e.g. "Android Foo (2.1)".
			EditorGUILayout.LabelField( string.Format( "{0} {1} ({2})", plugin.platform, plugin.name, string.IsNullOrEmpty( plugin.latestVersion ) ? plugin.currentVersionDateString : plugin.latestVersion ) );

			// In the Windows editor the && stops before GUILayout.Button, so the Import button is
			// not drawn there and only Download is offered.
			if( Application.platform != RuntimePlatform.WindowsEditor && GUILayout.Button( "Import", GUILayout.Width( 90 ) ) )
			{
				// Spaces are stripped from the plugin name, so "Foo Bar" is saved as
				// FooBar.unitypackage in the temp folder.
				var filename = plugin.name.Replace( " ", string.Empty ) + ".unitypackage";
				var tempPath = pathInsideFolder( Path.GetTempPath(), filename );
				if( tempPath == null )
				{
					EditorUtility.DisplayDialog( "Error", "The plugin could not be saved because its file name is invalid.", "Close" );
					// EndHorizontal is called before returning so that the layout group opened
					// above stays balanced.
					EditorGUILayout.EndHorizontal();
					return;
				}
				fetchUnitypackage( plugin.link, tempPath, "Fetching " + plugin.name + "...", true );
			}

			if( GUILayout.Button( "Download", GUILayout.Width( 90 ) ) )
			{
				// Download saves under the server-supplied downloadFilename, which
				// pathInsideFolder confines to the desktop folder.
				var destination = pathInsideFolder( Environment.GetFolderPath( Environment.SpecialFolder.Desktop ), plugin.downloadFilename );
				if( destination == null )
				{
					EditorUtility.DisplayDialog( "Error", "The plugin could not be saved because its file name is invalid.", "Close" );
					EditorGUILayout.EndHorizontal();
					return;
				}
				fetchUnitypackage( plugin.link, destination, "Fetching " + plugin.name + "...", false );
			}

			EditorGUILayout.EndHorizontal();
		}


		/// <summary>
		/// Returns the full path of filename inside folder, or null when it resolves outside the
		/// folder or to the folder itself. For folder "/tmp", "../etc/x" resolves to "/etc/x",
		/// which lacks the "/tmp/" prefix, so the result is null. A rooted filename replaces the
		/// base in Path.Combine and fails the same way, and an empty filename resolves to "/tmp"
		/// and is rejected.
		/// </summary>
		private static string pathInsideFolder( string folder, string filename )
		{
			// An empty folder falls back to the current directory.
			var basePath = Path.GetFullPath( string.IsNullOrEmpty( folder ) ? "." : folder );
			var fullPath = Path.GetFullPath( Path.Combine( basePath, filename ) );
			// Appending the separator makes the check match whole folder names, so "/tmpx/a" is
			// not accepted as being inside "/tmp".
			var prefix = basePath.EndsWith( Path.DirectorySeparatorChar.ToString() ) ? basePath : basePath + Path.DirectorySeparatorChar;
			if( !fullPath.StartsWith( prefix, StringComparison.Ordinal ) || fullPath.Length == prefix.Length )
				return null;

			return fullPath;
		}


		#region Unitypackage fetch/installation

		/// <summary>
		/// Downloads synchronously: the loop polls WWW on the calling thread while redrawing the
		/// progress bar, so the editor is blocked until the transfer ends.
		/// </summary>
		public static void fetchUnitypackage( string url, string destination, string progressMessage, bool shouldImport )
		{
			var www = new WWW( url );
			while( !www.isDone )
				EditorUtility.DisplayProgressBar( "Downloading...", progressMessage, www.progress );

			// On error the bar is cleared before throwing so it does not stay on screen, and
			// nothing is written.
			if( www.error != null )
			{
				EditorUtility.ClearProgressBar();
				throw new Exception( www.error + "Try again later" );
			}

			EditorUtility.ClearProgressBar();

			// Overwrites any existing file at destination.
			File.WriteAllBytes( destination, www.bytes );

			// The true argument opens the import dialog so the user picks which assets to import.
			if( shouldImport )
				AssetDatabase.ImportPackage( destination, true );
			else
				EditorUtility.DisplayDialog( "Plugin Download", "The plugin was downloaded to your desktop folder.", "OK" );
		}

		#endregion


		/// <summary>
		/// Rebuilds the installed list from every .json manifest in the plugin manifest folder
		/// under the project's Assets folder; a missing folder leaves the list empty.
		/// </summary>
		private void fetchInstalledPlugins()
		{
			_installedPlugins.Clear();

			var manifestPath = Path.Combine( Application.dataPath, "Editor/Prime31/PluginManifests" );
			if( !Directory.Exists( manifestPath ) )
				return;

			var files = Directory.GetFiles( manifestPath, "*.json" );
			foreach( var manifest in files )
			{
				var contents = File.ReadAllText( manifest );
				var pluginManifest = Json.decode<PluginManifest>( contents, null );
				_installedPlugins.Add( pluginManifest );
			}

			// sort 'em
			_installedPlugins = _installedPlugins.OrderBy( i => i.platform ).ThenBy( i => i.pluginName ).ToList();

			// The merge runs here only if the purchased list has already arrived; otherwise the
			// server callback runs it later. Either way, whichever fetch finishes second performs
			// the merge.
			if( _pluginItems.Count > 0 )
				updateInstalledPluginDataAfterServerPluginFetch();
		}


		/// <summary>
		/// Copies server versions and links onto installed manifests and flags the matching server
		/// items as installed.
		/// </summary>
		private void updateInstalledPluginDataAfterServerPluginFetch()
		{
			if( _installedPlugins.Count == 0 )
				return;

			// update the latest versions of installed plugins
			var itemsWeCanUpdate = _pluginItems.Where( item => item.latestVersion != string.Empty ).Where( item => _installedPlugins.Where( man => man.itemNumber == item.itemNumber ).Any() );
			// Each server item with a non-empty latestVersion whose itemNumber matches a manifest
			// updates the first such manifest. The item is then marked installed, which hides it
			// from the purchase tab.
			foreach( var item in itemsWeCanUpdate )
			{
				var manifest = _installedPlugins.Where( man => man.itemNumber == item.itemNumber ).First();
				manifest.latestVersion = item.latestVersion;
				manifest.link = item.link;

				item.isInstalled = true;
			}

			// When a version collection is available, it overwrites latestVersion on every
			// manifest, including values just copied from the server.
			if( PluginUtil.pluginVersionCollection != null )
			{
				foreach( var man in _installedPlugins )
					man.latestVersion = PluginUtil.pluginVersionCollection.versionForItemNumber( man.itemNumber );
			}
		}


		#region Networking

		/// <summary>
		/// On failure the state stays Loading and shows a failure message.
		/// </summary>
		public void fetchConfig()
		{
			ParseClient.fetchConfig( ( error ) =>
			{
				_loadingText = "Fetching config data...";

				if( error != null )
				{
					_loadingText = "Failed to fetch config data";
					EditorUtility.DisplayDialog( "Error Fetching Config Data", error, "Close" );
					return;
				}

				// Success only moves to Login; the window keeps the login size set by showWindow.
				_state = AccountWizardState.Login;
				Repaint();
			} );
		}


		/// <summary>
		/// After account creation the window stays in Login. The email is remembered and the
		/// password cleared, and login is refused until the address is verified.
		/// </summary>
		private void createAccount()
		{
			_busyWithRequest = true;
			ParseClient.createUser( _email, _password, ( error ) =>
			{
				_busyWithRequest = false;
				Repaint();

				if( error != null )
				{
					EditorUtility.DisplayDialog( "Error Creating Account", error, "Close" );
					return;
				}

				// let's save the email for login later and clear the password
				EditorPrefs.SetString( EMAIL_PREFS_KEY, _email );
				_password = string.Empty;

				EditorUtility.DisplayDialog( "Account Created", "Your account was successfully created. You must verify your email account before you can login. " +
				                                                "You will receive an email with the verification link momentarily.", "Close" );
				Repaint();
			} );
		}


		private void doLogin()
		{
			_busyWithRequest = true;
			ParseClient.loginUser( _email, _password, ( error, loginResponse ) =>
			{
				_busyWithRequest = false;
				Repaint();

				if( error != null )
				{
					EditorUtility.DisplayDialog( "Error Logging In", error, "Close" );
					return;
				}

				// An unverified account is stopped before the response is stored, so neither
				// _userInfo nor the saved email changes.
				if( !loginResponse.emailVerified )
				{
					EditorUtility.DisplayDialog( "Error", "You have not verified your email address. Please verify your email address before attempting to login.", "Close" );
					return;
				}

				_userInfo = loginResponse;

				// cache the login info
				_password = string.Empty;
				EditorPrefs.SetString( EMAIL_PREFS_KEY, _email );

				// An invalid response keeps the Login state; only a valid one triggers both
				// fetches below.
				if( _userInfo == null || !_userInfo.isValidLoginResponse )
				{
					_state = AccountWizardState.Login;
					EditorUtility.DisplayDialog( "Error", "It appears your user information could not be located or you tried to login with a non-root user. " +
					                             "Check the console output to see if any more information is available.", "Close" );
					return;
				}

				// we are logged in so go ahead and fetch the purchased plugins
				fetchPluginsAndSwitchLoginStatus();
				fetchInstalledPlugins();
			} );
		}


		/// <summary>
		/// The callback only reports success or failure, so the dialog cannot say why a reset
		/// failed.
		/// </summary>
		private void doResetPasswordRequest()
		{
			_busyWithRequest = true;
			ParseClient.requestPasswordReset( _email, ( success ) =>
			{
				_busyWithRequest = false;
				Repaint();

				if( success )
					EditorUtility.DisplayDialog( "Password Reset", "A link was sent to your email address that will allow you to reset your password", "Close" );
				else
					EditorUtility.DisplayDialog( "Error Restting Password", "There was a problem resetting your password. Make sure you have the correct email address.", "Close" );
			} );
		}


		/// <summary>
		/// The window is enlarged and switched to Plugins before the list arrives. On error both
		/// are reverted to the login layout and the previous list is left unchanged.
		/// </summary>
		private void fetchPluginsAndSwitchLoginStatus()
		{
			this.minSize = new Vector2( 550, 600 );
			this.maxSize = new Vector2( 900, 800 );

			_state = AccountWizardState.Plugins;
			_busyWithRequest = true;
			Repaint();

			ParseClient.getPluginList( _userInfo.objectId, ( error, pluginList ) =>
			{
				if( error != null )
				{
					minSize = LOGIN_SCREEN_SIZE;
					maxSize = LOGIN_SCREEN_SIZE;
					_state = AccountWizardState.Login;
					EditorUtility.DisplayDialog( "Error Fetching Purchased Plugins", error, "Close" );
				}
				else
				{
					// The server list replaces the previous one and is then merged with any
					// manifests already loaded.
					_pluginItems = pluginList;
					updateInstalledPluginDataAfterServerPluginFetch();
				}

				_busyWithRequest = false;
				Repaint();
			} );
		}

		#endregion


		void OnEnable()
		{
			// Runs whenever the window is enabled, including after script reloads, so the stored
			// email replaces the serialized one.
			_email = EditorPrefs.GetString( EMAIL_PREFS_KEY, string.Empty );
		}


		/// <summary>
		/// Unity calls OnInspectorUpdate about ten times per second, and that is the rate at which
		/// pending ParseClient work is advanced.
		/// </summary>
		void OnInspectorUpdate()
		{
			ParseClient.tick();
		}
	}
}
