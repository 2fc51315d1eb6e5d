/*
 * Adds editor menu commands and build hooks: site links, a demo-folder selector, a tools updater
 * that downloads and imports a package, Android manifest generation and per-project toggles kept
 * in EditorPrefs. After an iOS build, onPostProcessBuildPlayer makes the output path absolute.
 * Outside the Windows editor it then runs an external Python post processor, but only when some
 * Editor subfolder holds a config.plist. Finally it hands the project to the Xcode post processor
 * with two of the stored toggles. The static constructor and the build hook both run the
 * up-to-date check.
 */
using UnityEngine;
using UnityEditor;
using UnityEditor.Callbacks;
using System.IO;
using System.Collections.Generic;
using System.Linq;


namespace ZendeNor
{
	public class MenuItem : MonoBehaviour
	{
		private const string MENU_ROOT = "Tools/prime[31]/";
		private const string NEW_POST_PROCESSOR_LOGS = "High Detail Logs for New Build System";
		private const string COPY_FILES_INTO_XCODE_PROJECT = "Copy Plugin Files Into Xcode project";

		/// <summary>
		/// Each prefix is joined with PlayerSettings.productName, so the toggles are stored per
		/// product name rather than once for the whole editor.
		/// </summary>
		private const string kPostBuildCopyKeyPrefix = "P31CopyFilesIntoXcodeProject-";
		private const string kPostBuildDsymKeyPrefix = "P31TurnOffDsymInXcodeProject-";
		private const string kEnableHighDetailLogsForNewBuildSystem = "P31EnableHighDetailLogsForNewBuildSystem-";

		// Declare our event
		public static event System.Action<BuildTarget, string> prime31PostBuildCompletedEvent;


		/// <summary>
		/// Runs the up-to-date check the first time the class is used, before any of its menu
		/// handlers or hooks execute.
		/// </summary>
		static MenuItem()
		{
			MenuItemUpToDateChecker.checkIfMenuItemIsUpToDate();
		}


		#region prime31.com/prime31.ca site links

		/// <summary>
		/// The three site links share priority 10, which keeps them grouped together in the menu.
		/// </summary>
		[UnityEditor.MenuItem( MENU_ROOT + "prime[31] Website/Documentation...", false, 10)]
		private static void documentationSite()
		{
			Help.BrowseURL( "http://prime31.com/docs" );
		}


		[UnityEditor.MenuItem( MENU_ROOT + "prime[31] Website/Plugins...", false, 10 )]
		private static void pluginSite()
		{
			Help.BrowseURL( "http://prime31.com/plugins" );
		}


		[UnityEditor.MenuItem( MENU_ROOT + "prime[31] Website/Support...", false, 10)]
		private static void supportSite()
		{
			Help.BrowseURL( "http://prime31.com/support" );
		}

		#endregion


		[UnityEditor.MenuItem( MENU_ROOT + "Plugin Manager...")]
		private static void createWizardFromMenu()
		{
			PluginManagerWizard.showWindow();
		}


		[UnityEditor.MenuItem( MENU_ROOT + "Select all plugin demo folders...")]
		private static void selectPluginDemoFolders()
		{
			// find anything in the Plugins dir that has the word "demo" *anywhere* in its path
			var demoFolders = new List<string>();
			// The *demo* pattern is matched against folder names at every depth below
			// Assets/Plugins. If that folder does not exist, GetDirectories throws and the
			// selection is left unchanged.
			var pluginsFolder = Path.Combine( Application.dataPath, "Plugins" );
			foreach( var folder in Directory.GetDirectories( pluginsFolder, "*demo*", SearchOption.AllDirectories ) )
				demoFolders.Add( folder );

			// create a list of Unity assets to select in the Project panel for easy deleting
			var unityDemoAssets = new List<Object>();
			foreach( var folder in demoFolders )
			{
				// make sure we are dealing with a valid Unity asset
				var assetFolder = "Assets" + folder.Replace( Application.dataPath, string.Empty );
				// Removing dataPath from the absolute path and prefixing Assets gives the
				// project-relative path the AssetDatabase works with. For example,
				// /Proj/Assets/Plugins/FooDemo becomes Assets/Plugins/FooDemo.
				var guid = AssetDatabase.AssetPathToGUID( assetFolder );
				if( guid != null )
				{
					var obj = AssetDatabase.LoadAssetAtPath( assetFolder, typeof( Object ) );
					if( obj != null )
						unityDemoAssets.Add( obj );
				}
			}
			// The current selection is replaced even when no folder matched, in which case it
			// becomes empty.
			Selection.objects = unityDemoAssets.ToArray();
		}

		[UnityEditor.MenuItem( MENU_ROOT + "Rewrite .meta file GUIDs for Unity 5" )]
		private static void fixOnlyDLLMetaFileGuids()
		{
			// Choosing No closes the dialog and nothing is rewritten.
			if( EditorUtility.DisplayDialog( ".meta File GUID Writer", "This tool will rewrite the .meta file GUIDs that Unity created only for shared prime31 plugin files in the Editor subfolders. Every file that gets modified will be logged in the console. Would you like to proceed??", "Yes", "No" ) )
				P31Unity5Fixxer.fixProjectMetaGuids( true );
		}

		[UnityEditor.MenuItem( MENU_ROOT + "Update prime[31] tools...")]
		private static void updateMenuScripts()
		{
			// Ask if Unity 5 metafiles should be updated
			if( EditorUtility.DisplayDialog( "prime[31] shared tools updater", "This tool can rewrite the .meta file GUIDs that Unity created for shared prime31 plugin files in the Editor subfolders. Doing this will help to alleviate the GUID mismatches (which result in duplicated files) that happen in Unity 5. Every file that gets modified will be logged in the console. Choosing \"No\" will still update the prime[31] shared tools without rewriting the .meta file GUIDs. Would you like to rewrite the GUID files before updating the shared tools?", "Yes", "No" ) )
				P31Unity5Fixxer.fixProjectMetaGuids( true );

			// The GUID step above runs outside this try, so its exceptions do not reach the error
			// dialog. The finally clears any progress bar left behind by a failed download.
			try
			{
				var url = ServiceSettings.url( "https://prime31.com/unity/pluginDownload.php?id=Menu-Item" );
				var destination = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "MenuItem.unitypackage" );
				// On the Windows editor the package is saved to the desktop under a different file
				// name instead of the temp folder, because fetchBuildSystemFile only asks the user
				// to import it by hand there.
				if( Application.platform == RuntimePlatform.WindowsEditor )
					destination = System.IO.Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.Desktop ), "MelviZa.unitypackage" );

				Debug.Log( "downloading unitypackage to: " + destination );
				fetchBuildSystemFile( url, destination, "Fetching prime[31] shared components..." );
			}
			catch( System.Exception e )
			{
				EditorUtility.DisplayDialog( "Error Downloading Menu Scripts", e.Message, "OK" );
			}
			finally
			{
				EditorUtility.ClearProgressBar();
			}
		}


		// 666 so that we run last
		[PostProcessBuild( 666 )]
		public static void onPostProcessBuildPlayer( BuildTarget target, string pathToBuiltProject )
		{
			// The callback order 666 makes Unity run this after post-build callbacks with lower
			// order numbers. The up-to-date check runs for every build target, before the iOS
			// filter below.
			MenuItemUpToDateChecker.checkIfMenuItemIsUpToDate();

			// we only care about the Xcode Post Processor
			if( target != BuildTarget.iOS )
				return;

			// check for relative path
			if( Application.platform == RuntimePlatform.OSXEditor && !pathToBuiltProject.StartsWith( "/" ) )
			{
				// Only on the macOS editor is a path that does not start with / treated as
				// relative. It is joined to the working directory, so build/ios under /Proj
				// becomes /Proj/build/ios. An invalid result is only logged, and processing
				// continues.
				Debug.LogWarning( "Found a relative path to the built Xcode project[" + pathToBuiltProject + "]. Attempting to make it absolute now." );
				Debug.LogWarning( "Using current directory: " + Directory.GetCurrentDirectory() );
				pathToBuiltProject = Path.Combine( Directory.GetCurrentDirectory(), pathToBuiltProject );
				if( !Directory.Exists( pathToBuiltProject ) )
					Debug.LogError( "Current directory + the relative path passed in (" + pathToBuiltProject + ") does not appear to be valid. We will probably fail in a moment." );
			}
			
			
			// The Windows editor skips the Python-based legacy step but still gets the Xcode
			// processing below.
			if( Application.platform != RuntimePlatform.WindowsEditor )
				runLegacyPostProcessor( target, pathToBuiltProject );

			// The high-detail log and copy-files toggles are read from EditorPrefs at this moment
			// and passed along.
			Prime31.Xcode.XcodePostProcessor.processXcodeProject( pathToBuiltProject, enableHighDetailLogsForNewBuildSystem, shouldCopyFilesIntoXcodeProject );
		}


		private static void runLegacyPostProcessor( BuildTarget target, string pathToBuiltProject )
		{
			// look for any plugins that are using the old custom post processing
			var editorPath = Path.Combine( Application.dataPath, "Editor" );
			// Counts only direct subfolders of Assets/Editor that contain a file named exactly
			// config.plist; deeper folders are not searched. A missing Assets/Editor folder makes
			// GetDirectories throw.
			var legacyPostProcessorsCount = Directory.GetDirectories( editorPath ).Where( folder => Directory.GetFiles( folder ).Select( folderPath => Path.GetFileName( folderPath ) ).Contains( "config.plist" ) ).Count();
			// Returning here also skips prime31PostBuildCompletedEvent, which is raised only at
			// the end of this method.
			if( legacyPostProcessorsCount == 0 )
				return;

			// most post processed things dont rely on the command line so we can get that working with no problems
			EditorUtility.DisplayCancelableProgressBar( "prime[31] Post Processor", "Preparing prime[31] post processor", 0.1f );
			Debug.Log( "executing prime[31] post processor..." );

			// The script receives each flag as a quoted 1 or 0. The fixed order is script path,
			// project path, copy files, strip dSYM, then the Unity 5 flag. That last flag is 1
			// only when the editor version string starts with 5.
			var shouldCopyFiles = shouldCopyFilesIntoXcodeProject ? "1" : "0";
			var shouldStripDsym = shouldTurnOffDsymGenerationInXcodeProject ? "1" : "0";
			var postProcessorScriptPath = Path.Combine( Application.dataPath, "Editor/Prime31/P31PostProcessor.pyc" );
			var is5Compatible = Application.unityVersion.StartsWith( "5" ) ? "1" : "0";
			var arguments = string.Format( "\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"", postProcessorScriptPath, pathToBuiltProject, shouldCopyFiles, shouldStripDsym, is5Compatible );

			// make sure the script is executable
			EditorUtility.DisplayCancelableProgressBar( "prime[31] Post Processor", "Making sure files are executable...", 0.2f );
			var chmod = new System.Diagnostics.Process()
				{
					StartInfo = new System.Diagnostics.ProcessStartInfo()
					{
						FileName = "chmod",
						Arguments = string.Format( "a+x \"{0}\"", postProcessorScriptPath ),
						UseShellExecute = false,
						RedirectStandardOutput = true,
						CreateNoWindow = true
					}
				};
			chmod.Start();


			EditorUtility.DisplayCancelableProgressBar( "prime[31] Post Processor", "Executing prime[31] post processor", 0.6f );
			var p = new System.Diagnostics.Process()
				{
					StartInfo = new System.Diagnostics.ProcessStartInfo()
					{
						FileName = "python2.6",
					Arguments = arguments,
						UseShellExecute = false,
						RedirectStandardOutput = true,
						CreateNoWindow = true
					}
				};
			p.Start();

			var stringList = new List<string>();
			// Reading until end of stream blocks the editor until the script closes its output.
			// Only non-empty lines are kept, and they are joined with commas into a single log
			// message.
			while( !p.StandardOutput.EndOfStream )
			{
				var line = p.StandardOutput.ReadLine();
				if( line != null && line.Length > 0 )
					stringList.Add( line );
			}

			if( stringList.Count > 0 )
				Debug.Log( "prime[31] post processor completed Xcode integration for plugins: " + string.Join( ", ", stringList.ToArray() ) );

			EditorUtility.DisplayCancelableProgressBar( "prime[31] Post Processor", "prime[31] post processor Complete", 1f );
			EditorUtility.ClearProgressBar();

			// Fire our event
			if( prime31PostBuildCompletedEvent != null )
				prime31PostBuildCompletedEvent( target, pathToBuiltProject );
		}

		#region Utils

		private static bool isIOS()
		{
			// Both checks look at the build target group selected in Build Settings, not at the
			// target of a build in progress. They drive the menu validators and the scene hook.
			return EditorUserBuildSettings.selectedBuildTargetGroup == BuildTargetGroup.iOS;
		}

		private static bool isAndroid()
		{
			return EditorUserBuildSettings.selectedBuildTargetGroup == BuildTargetGroup.Android;
		}

		private static void fetchBuildSystemFile( string url, string destination, string progressMessage )
		{
			// The loop busy-waits on the editor thread, redrawing the progress bar until the
			// download finishes. Any error is thrown to the caller, which shows it in a dialog.
			var www = new WWW( url );
			while( !www.isDone )
				EditorUtility.DisplayProgressBar( "Downloading...", progressMessage, www.progress );

			if( www.error != null )
				throw new System.Exception( www.error + "Try again later" );

			EditorUtility.ClearProgressBar();

			// The whole response body is written, replacing any file already at destination.
			File.WriteAllBytes( destination, www.bytes );

			// we special case Windows as we cant import the file due to a bug
			if( Application.platform == RuntimePlatform.WindowsEditor )
				EditorUtility.DisplayDialog( "Updated Package Successfully Downloaded", "You can find the file on your desktop. Due to a bug with Windows you will have to manually import the unitypackage", "OK" );
			else
				AssetDatabase.ImportPackage( destination, true );
		}


		/// <summary>
		/// Launches the URL in the default web browser.
		/// </summary>
		/// <param name="url"></param>
		public static void openURL( string url )
		{
			try
			{
				// Depends on an open command being available. If starting it fails, the error is
				// only logged and nothing is thrown.
				var processInfo = new System.Diagnostics.ProcessStartInfo( "open", url );
				System.Diagnostics.Process.Start( processInfo );
			}
			catch( System.Exception exception )
			{
				Debug.LogError( string.Format( "Error occurred when trying to open URL {0}. Error: {1}", url, exception.Message ) );
			}
		}

		#endregion


		#region Android

		/// <summary>
		/// Unity calls this for each processed scene, including when entering play mode in the
		/// editor. It acts only when Android is the selected target group, and logs only when
		/// generateManifest returns true.
		/// </summary>
		[PostProcessScene]
		private static void autoManifestCreator()
		{
			if( !isAndroid() )
				return;

			if( ManifestGenerator.generateManifest( false, false ) )
				Debug.Log( "prime31 Android plugin could not find AndroidManifest.xml file. Automatically creating it now" );
		}


		/// <summary>
		/// The true argument makes this the validator, so the entry is greyed out unless Android is
		/// the selected target group.
		/// </summary>
		[UnityEditor.MenuItem( MENU_ROOT + "Generate AndroidManifest.xml File...", true )]
		private static bool validateAndroid()
		{
			return isAndroid();
		}


		[UnityEditor.MenuItem( MENU_ROOT + "Generate AndroidManifest.xml File...", false, 41 )]
		private static void generateManifest()
		{
			ManifestGenerator.generateManifest( true, true );
		}

		#endregion


		#region iOS

		/// <summary>
		/// Each key is rebuilt from the current product name on every access, so after a rename the
		/// toggles start again at their default of false.
		/// </summary>
		private static string _postBuildCopyKey { get { return kPostBuildCopyKeyPrefix + PlayerSettings.productName; } }
		private static string _postBuildDsymKey { get { return kPostBuildDsymKeyPrefix + PlayerSettings.productName; } }
		private static string _enableHighDetailLogsForNewBuildSystem { get { return kEnableHighDetailLogsForNewBuildSystem + PlayerSettings.productName; } }

		/// <summary>
		/// Reads return false for a key that was never set. Setters write to EditorPrefs
		/// immediately, so the value persists across editor sessions.
		/// </summary>
		private static bool shouldCopyFilesIntoXcodeProject { get { return EditorPrefs.GetBool( _postBuildCopyKey, false ); } set { EditorPrefs.SetBool( _postBuildCopyKey, value ); } }
		private static bool shouldTurnOffDsymGenerationInXcodeProject { get { return EditorPrefs.GetBool( _postBuildDsymKey, false ); } set { EditorPrefs.SetBool( _postBuildDsymKey, value ); } }
		private static bool enableHighDetailLogsForNewBuildSystem { get { return EditorPrefs.GetBool( _enableHighDetailLogsForNewBuildSystem, false );  } set { EditorPrefs.SetBool( _enableHighDetailLogsForNewBuildSystem, value ); } }


		/// <summary>
		/// One validator greys out all three iOS entries unless iOS is the selected target group.
		/// </summary>
		[UnityEditor.MenuItem( MENU_ROOT + "Update iOS build system...", true )]
		[UnityEditor.MenuItem( MENU_ROOT + "Open Xcode project...", true )]
		[UnityEditor.MenuItem( MENU_ROOT + "Manually run Xcode post processor...", true )]
		private static bool validateIOS()
		{
			return isIOS();
		}


		[UnityEditor.MenuItem( MENU_ROOT + "Info.plist additions...", false, 21 )]
		private static void plistAdditions()
		{
			PlistHelperWizard.CreateWizard();
		}


		[UnityEditor.MenuItem( MENU_ROOT + "Manually run Xcode post processor...", false, 21 )]
		private static void manuallyRunPostProcessor()
		{
			// get the path to the Xcode project file
			var path = EditorUtility.OpenFilePanel( "Locate your Xcode project file", Application.dataPath.Replace( "/Assets", string.Empty ), "xcodeproj" );
			// A cancelled panel gives an empty path, which fails the length check. The chosen
			// .xcodeproj folder's parent is passed as the build path, which is the folder the
			// build hook expects.
			if( path != null && path.Length > 10 )
				onPostProcessBuildPlayer( BuildTarget.iOS, Directory.GetParent( path ).FullName );
		}


		[UnityEditor.MenuItem( MENU_ROOT + "Open Xcode project...", false, 21 )]
		private static void openXcodeProject()
		{
			var path = locateXcodeProjectFile();
			// openURL passes the .xcodeproj folder to the open command, which launches whatever
			// handles that folder type.
			if( path != null )
				openURL( path );
		}


		/// <summary>
		/// This method searches the subfolders of the current directory to find the project file with the .xcodeproj extension
		/// </summary>
		/// <returns>The xcode project file.</returns>
		private static string locateXcodeProjectFile()
		{
			// get current dir
			var currentDir = System.Environment.CurrentDirectory;
			var dirInfo = new System.IO.DirectoryInfo( currentDir );
			var invalidDirs = new string[] { "Assets", "Temp", "Library" };

			// Checks only direct subfolders of the working directory, skipping Assets, Temp and
			// Library. Inside each, it looks for a folder named exactly Unity-iPhone.xcodeproj.
			// The first match in enumeration order wins, and null means none was found.
			var dirInfos = dirInfo.GetDirectories().Where( dir => !invalidDirs.Contains( dir.Name ) );
			foreach( var di in dirInfos )
			{
				var activeDir = new System.IO.DirectoryInfo( di.FullName );
				var xcodeProjects = activeDir.GetDirectories( "Unity-iPhone.xcodeproj" );
				if( xcodeProjects.Length > 0 )
				{
					return xcodeProjects[0].FullName;
				}
			}
			return null;
		}


		private static void turnOffDSYM()
		{
			// With no project found, a dialog explains why and nothing is edited. Otherwise
			// project.pbxproj inside the found folder is rewritten in place.
			var path = locateXcodeProjectFile();
			if( path == null )
			{
				EditorUtility.DisplayDialog( "prime[31] message", "Your Xcode project file could not be located. Note that you must first build your project for it to exist and you must choose a subfolder of your main Unity project folder.", "Got it" );
				return;
			}

			var projectFile = Path.Combine( path, "project.pbxproj" );
			stripDsymFlags( projectFile );

			Debug.Log( "Located and updated Xcode project file to not create dSYM files. Your builds should be much faster now" );
		}
		

		/// <summary>
		/// Strips Dsym creation from the project
		/// </summary>
		/// <param name="projectFile">Project file.</param>
		private static void stripDsymFlags( string projectFile )
		{
			var lines = new List<string>( File.ReadAllLines( projectFile ) );
			
			// Lines.Count is re-read on every pass, so inserted lines are visited too. An inserted
			// line never contains COPY_PHASE_STRIP, so it triggers no further insert. Each
			// dwarf-with-dsym value becomes dwarf.
			for( var i = 0; i < lines.Count; i++ )
			{
				if( lines[i].Contains( "dwarf-with-dsym" ) )
					lines[i] = lines[i].Replace( "dwarf-with-dsym", "dwarf" );
				
				// we get the Bulls Eye on the chance that the "Debug information format" line exists. We need to add it since Unity doesnt export it by default
				if( lines[i].Contains( "COPY_PHASE_STRIP" ) && !lines[i + 1].Contains( "DEBUG_INFORMATION_FORMAT" ) )
					lines.Insert( i + 1, "\t\t\t\tDEBUG_INFORMATION_FORMAT = dwarf;" );
			}
			
			// The file is rewritten as a whole, even when no line changed.
			File.WriteAllLines( projectFile, lines.ToArray() );
		}

		/// <summary>
		/// Each Enable and Disable validator pair is mutually exclusive, so only the entry that
		/// would change the stored value is enabled.
		/// </summary>
		[UnityEditor.MenuItem( MENU_ROOT + COPY_FILES_INTO_XCODE_PROJECT + "/Enable for Project", true)]
		static bool validateCopyFilesEnable()
		{
			return !shouldCopyFilesIntoXcodeProject;
		}


		[UnityEditor.MenuItem( MENU_ROOT + COPY_FILES_INTO_XCODE_PROJECT + "/Enable for Project", false, 23)]
		static void copyFilesEnable()
		{
			shouldCopyFilesIntoXcodeProject = true;
		}

		[UnityEditor.MenuItem( MENU_ROOT + COPY_FILES_INTO_XCODE_PROJECT + "/Disable for Project", true )]
		static bool validateCopyFilesDisable()
		{
			return shouldCopyFilesIntoXcodeProject;
		}

		
		[UnityEditor.MenuItem( MENU_ROOT + COPY_FILES_INTO_XCODE_PROJECT + "/Disable for Project", false, 23)]
		static void copyFilesDisable()
		{
			shouldCopyFilesIntoXcodeProject = false;
		}


		[UnityEditor.MenuItem( MENU_ROOT + NEW_POST_PROCESSOR_LOGS + "/Enable for Project", true )]
		static bool validateEnableHighDetailLogsEnable()
		{
			return !enableHighDetailLogsForNewBuildSystem;
		}


		/// <summary>
		/// Priority 24 places this pair directly after the copy-files pair at priority 23.
		/// </summary>
		[UnityEditor.MenuItem( MENU_ROOT + NEW_POST_PROCESSOR_LOGS + "/Enable for Project", false, 24)]
		static void enableHighDetailLogsEnable()
		{
			enableHighDetailLogsForNewBuildSystem = true;
		}

		[UnityEditor.MenuItem( MENU_ROOT + NEW_POST_PROCESSOR_LOGS + "/Disable for Project", true )]
		static bool validateEnableHighDetailLogsDisable()
		{
			return enableHighDetailLogsForNewBuildSystem;
		}


		/// <summary>
		/// Turning this off only changes the flag passed to the Xcode post processor on later
		/// builds.
		/// </summary>
		[UnityEditor.MenuItem( MENU_ROOT + NEW_POST_PROCESSOR_LOGS + "/Disable for Project", false, 24)]
		static void enableHighDetailLogsDisable()
		{
			enableHighDetailLogsForNewBuildSystem = false;
		}

		#endregion
	}
}
