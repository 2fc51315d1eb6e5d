/*
 * Runs after an iOS build to wire plugin folders from Assets/Editor/Prime31 into the generated
 * Xcode project. The static processXcodeProject creates an instance, and its constructor settles
 * the paths and flags. Then process finds each subfolder holding a config.plist, reads
 * project.pbxproj and walks every such folder: files become build files, framework and bundle
 * folders are added whole, and each config.plist supplies frameworks, linker flags, dylibs and
 * exception settings. All additions go through one shared PBXProject and apply to both the main
 * and the test target. A plistAdditions.plist is merged into the built Info.plist before the
 * project is written back once at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UE.iOS.Xcode;


namespace Prime31.Xcode
{
	/// <summary>
	/// Holds the state of one post-processing run; the constructor sets every field except _project
	/// and _targetGuids, which process sets only after finding at least one plugin folder.
	/// </summary>
	class XcodePostProcessor
	{
		private PBXProject _project;
		/// <summary>
		/// Absolute path of the build output, kept ending in '/'; it is the base that every
		/// relative file reference is computed against.
		/// </summary>
		private string _pathToBuiltProject;
		private string _editorFolder;
		private string _prime31Folder;
		private string _xcodeProjectFile;
		/// <summary>
		/// Main target guid first, test target second; every build file and build property is
		/// applied to both.
		/// </summary>
		private string[] _targetGuids;
		private bool _enableHighDetailLogs = false;
		private bool _isUnity5;
		/// <summary>
		/// When true, plugin folders are copied into the build folder and referenced there; when
		/// false, references point back into the Unity project and get an extra '../' prefix.
		/// </summary>
		private bool _shouldCopyFilesIntoXcodeProject;

		private const string PROGRESS_BAR_TITLE = "Examplesoft Post Processor";


		public XcodePostProcessor( string pathToBuiltProject, bool enableHighDetailLogsForNewBuildSystem, bool shouldCopyFilesIntoXcodeProject )
		{
			_pathToBuiltProject = pathToBuiltProject;

			// ensure we end with a "/"
			if( !_pathToBuiltProject.EndsWith( "/" ) )
				_pathToBuiltProject += "/";

			if( !Path.IsPathRooted( _pathToBuiltProject ) )
			{
				UnityEngine.Debug.LogWarning( "found a non-rooted path to the built Xcode project. Attempting to make it absolute now. path: " + _pathToBuiltProject );
				// dataPath ends in /Assets, so removing 'Assets' leaves the Unity project folder
				// with its '/', which the relative path is appended to.
				_pathToBuiltProject = UnityEngine.Application.dataPath.Substring( 0, UnityEngine.Application.dataPath.Length - "Assets".Length ) + _pathToBuiltProject;
			}

			// set up some pathing
			_xcodeProjectFile = Path.Combine( pathToBuiltProject, "Unity-iPhone.xcodeproj/project.pbxproj" );
			_editorFolder = Path.Combine( UnityEngine.Application.dataPath, "Editor" );
			_prime31Folder = Path.Combine( _editorFolder, "Prime31" );

			// Only a version string starting with '5' turns on the per-file non-ARC flags in
			// addSourceFile.
			_isUnity5 = UnityEngine.Application.unityVersion.StartsWith( "5" );

			_enableHighDetailLogs = enableHighDetailLogsForNewBuildSystem;

			// if we are on Windows force We AddAllFilesIntoXcodeProject
			if( UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor )
			{
				logHigh( "copying files into Xcode project folder because we are on Windows" );
				// The parameter is overwritten before it is stored, so on the Windows editor
				// copying happens even when the caller passed false.
				shouldCopyFilesIntoXcodeProject = true;
			}

			_shouldCopyFilesIntoXcodeProject = shouldCopyFilesIntoXcodeProject;
		}


		/// <summary>
		/// Entry point: shows a cancelable progress bar, runs the whole pass and clears the bar on
		/// both the success and the error path.
		/// </summary>
		public static void processXcodeProject( string pathToBuiltProject, bool enableHighDetailLogsForNewBuildSystem, bool shouldCopyFilesIntoXcodeProject )
		{
			UnityEditor.EditorUtility.DisplayCancelableProgressBar( PROGRESS_BAR_TITLE, "Executing Examplesoft post processor", 0 );
			try
			{
				var postProcessor = new XcodePostProcessor( pathToBuiltProject, enableHighDetailLogsForNewBuildSystem, shouldCopyFilesIntoXcodeProject );
				postProcessor.process();
			}
			catch( Exception exc )
			{
				UnityEditor.EditorUtility.ClearProgressBar();
				UnityEngine.Debug.LogError( "error post processing plugins: " + exc );
				UnityEngine.Debug.Log( "falling back to the Unity Xcode post processor. This may or may not work. It is a last ditch effort." );
				// After the error is logged and the bar cleared, the same three arguments go to
				// processXcodeProject of the like-named class in the UE.Xcode namespace.
				UE.Xcode.XcodePostProcessor.processXcodeProject( pathToBuiltProject, enableHighDetailLogsForNewBuildSystem, shouldCopyFilesIntoXcodeProject );
			}

			UnityEditor.EditorUtility.ClearProgressBar();
		}


		private void process()
		{
			// Find all the plugin folders by scanning for any config.plists
			var pluginFolders = Directory.GetDirectories( _prime31Folder ).Where( folder => Directory.GetFiles( folder ).Select( folderPath => Path.GetFileName( folderPath ) ).Contains( "config.plist" ) );
			// The query is lazy, so Count runs the directory scan once and the foreach below runs
			// it again.
			var pluginsToProcess = pluginFolders.Count();
			// With no plugin folders nothing is read or written: neither the Xcode project nor
			// Info.plist is touched, and CLANG_ENABLE_MODULES is not set.
			if( pluginsToProcess == 0 )
			{
				logHigh( "bailing out on new post processor because there are no plugins to process" );
				return;
			}

			// read in the pbxproj and init our targetGuids
			_project = new PBXProject();
			_project.ReadFromFile( _xcodeProjectFile );
			// Must run before any plugin is handled, since every add call goes through _project
			// with these two guids.
			_targetGuids = new string[2] { _project.TargetGuidByName( PBXProject.GetUnityTargetName() ), _project.TargetGuidByName( PBXProject.GetUnityTestTargetName() ) };

			// start processing batches of files
			float progress = 1f;
			foreach( var pluginFolder in pluginFolders )
			{
				// progress starts at 1 and is incremented after use, so with three plugins the bar
				// shows 1/3, 2/3 and 3/3.
				UnityEditor.EditorUtility.DisplayCancelableProgressBar( PROGRESS_BAR_TITLE, "processing " + Path.GetFileName( pluginFolder ), progress++ / pluginsToProcess );
				handlePlugin( pluginFolder );
			}


			// finally, handle plist additions
			UnityEditor.EditorUtility.DisplayCancelableProgressBar( PROGRESS_BAR_TITLE, "processing plists", progress++ / pluginsToProcess );
			// plistAdditions.plist sits directly in the Prime31 folder, beside the plugin folders
			// rather than inside any of them.
			var pathToPlistAdditions = Path.Combine( _prime31Folder, "plistAdditions.plist" );
			if( File.Exists( pathToPlistAdditions ) )
				handlePlistAdditions( pathToPlistAdditions );

			// finally, set CLANG_ENABLE_MODULES flag to true to support modules for all of the frameworks and Swift code
			_project.AddBuildProperty( _targetGuids, "CLANG_ENABLE_MODULES", "YES" );

			// The single write of project.pbxproj; every addition made above lives only in memory
			// until here.
			_project.WriteToFile( _xcodeProjectFile );
		}


		/// <summary>
		/// When copying is on, the plugin is copied to a same-named folder in the build output and
		/// all later paths point at that copy; an existing copy is reused as it is and not
		/// refreshed.
		/// </summary>
		private void handlePlugin( string pluginFolderPath )
		{
			var pluginFolderName = Path.GetFileName( pluginFolderPath );
			if( _shouldCopyFilesIntoXcodeProject )
			{
				var xcodeSubFolderPath = Path.Combine( _pathToBuiltProject, pluginFolderName );

				// do a deep copy if the sub-folder doesnt exist
				if( !Directory.Exists( xcodeSubFolderPath ) )
					deepCopyDirectory( new DirectoryInfo( pluginFolderPath ), Directory.CreateDirectory( xcodeSubFolderPath ) );

				pluginFolderPath = xcodeSubFolderPath;
			}
			log( "Post processing " + pluginFolderName + " plugin" );

			// start the recursive iteration of the plugin folder
			addPluginFilesRecursively( pluginFolderPath, pluginFolderName );
		}


		// Recursive method that will traverse a pugin folder and process all objects it finds including folders
		private void addPluginFilesRecursively( string pluginFolderPath, string pluginFolderName )
		{
			// pluginFolderName grows with each level, e.g. 'Foo/Sub/Deeper', and becomes the group
			// prefix of every file added below it.
			logHigh( "adding files from folder: " + Path.GetFileName( pluginFolderPath ) );

			// first we do the files
			var pluginFiles = Directory.GetFiles( pluginFolderPath ).Where( ( file ) => Path.GetExtension( file ) != ".meta" ).Where( ( file ) => Path.GetExtension( file ) != ".DS_Store" );
			// Path.GetExtension of '.DS_Store' is the whole name, so the filter above drops Finder
			// files as well as Unity .meta files.
			foreach( var file in pluginFiles )
			{
				var filename = Path.GetFileName( file );

				// The config file is never added to the project; it is only read for settings.
				if( filename == "config.plist" )
				{
					// handle our plugin config
					handleConfigFile( file );
				}
				else
				{
					logHigh( "adding file: " + Path.GetFileName( file ) );
					// just a normal source file
					try
					{
						// A failure on one file is logged and the walk continues with the
						// remaining files and folders.
						addSourceFile( pluginFolderName, file );
					}
					catch( Exception ex )
					{
						UnityEngine.Debug.LogError( "Exception attempting to add source file: " + file + ": " + ex );
					}
				}
			}

			// now we check for folders and recursively call ourself if we find one
			var folders = Directory.GetDirectories( pluginFolderPath );
			foreach( var folder in folders )
			{
				// A folder whose name ends in 'framework' or 'bundle', with or without a dot, is
				// added as one item and not descended into, so the files inside it are never added
				// separately.
				if( folder.EndsWith( "framework" ) )
				{
					addLocalFramework( folder, pluginFolderName );
				}
				else if( folder.EndsWith( "bundle" ) )
				{
					addBundle( folder, pluginFolderName );
				}
				else
				{
					// we have another folder that is not an framework, bundle or a framework so just recurse it
					addPluginFilesRecursively( folder, pluginFolderName + "/" + Path.GetFileName( folder ) );
				}
			}
		}


		/// <summary>
		/// Applies five optional root keys of a plugin's config.plist; a key that is absent or of
		/// the wrong type is skipped, and a non-string entry inside an array is logged and skipped
		/// without stopping the rest.
		/// </summary>
		private void handleConfigFile( string pathToConfigFile )
		{
			// get an iterator over the entire plist
			var plist = new PlistDocument();
			plist.ReadFromFile( pathToConfigFile );
			PlistElementDict rootDict = plist.root.AsDict();

			// first, handle weakLinkFrameworks
			var weakLinkFrameworks = rootDict["weakLinkFrameworks"];
			if( weakLinkFrameworks != null && weakLinkFrameworks is PlistElementArray )
			{
				foreach( PlistElement weakFramework in ( (PlistElementArray)weakLinkFrameworks ).values )
				{
					if( weakFramework is PlistElementString )
					{
						addFramework( ( (PlistElementString)weakFramework ).value, true );
					}
					else
					{
						UnityEngine.Debug.LogError( "found invalid element in weakFrameworks: " + weakFramework );
					}
				}
			}


			// now, handle regular frameworks
			var frameworks = rootDict["requiredFrameworks"];
			if( frameworks != null && frameworks is PlistElementArray )
			{
				foreach( PlistElement framework in ( (PlistElementArray)frameworks ).values )
				{
					if( framework is PlistElementString )
					{
						addFramework( ( (PlistElementString)framework ).value, false );
					}
					else
					{
						UnityEngine.Debug.LogError( "found invalid element in requiredFrameworks: " + framework );
					}
				}
			}


			// add linkerFlags if we have any
			var linkerFlags = rootDict["linkerFlags"];
			if( linkerFlags != null && linkerFlags is PlistElementArray )
			{
				foreach( PlistElement linkerFlag in ( (PlistElementArray)linkerFlags ).values )
				{
					if( linkerFlag is PlistElementString )
					{
						var flagValue = ( (PlistElementString)linkerFlag ).value;
						logHigh( "adding linker flag: " + flagValue );
						// Each array entry is appended to OTHER_LDFLAGS on both targets as a
						// separate call.
						_project.AddBuildProperty( _targetGuids, "OTHER_LDFLAGS", flagValue );
					}
					else
					{
						UnityEngine.Debug.LogError( "found invalid element in linkerFlags: " + linkerFlag );
					}
				}
			}


			// now, handle dynamicLibraries
			var dynamicLibraries = rootDict["dynamicLibraries"];
			if( dynamicLibraries != null && dynamicLibraries is PlistElementArray )
			{
				foreach( PlistElement dynamicLib in ( (PlistElementArray)dynamicLibraries ).values )
				{
					if( dynamicLib is PlistElementString )
					{
						addDylib( ( (PlistElementString)dynamicLib ).value );
					}
					else
					{
						UnityEngine.Debug.LogError( "found invalid element in dynamicLibraries: " + dynamicLib );
					}
				}
			}


			// finally, handle enableExceptions
			var enableExceptions = rootDict["enableExceptions"];
			// Only a boolean true acts; false or a missing key leaves the project setting as it
			// was.
			if( enableExceptions != null && enableExceptions is PlistElementBoolean && ( (PlistElementBoolean)enableExceptions ).value )
			{
				logHigh( "enabling Obj-C exceptions" );
				_project.AddBuildProperty( _targetGuids, "GCC_ENABLE_OBJC_EXCEPTIONS", "YES" );
			}
		}


		/// <summary>
		/// Copies each top-level entry of the additions file over the same key in the built
		/// Info.plist, replacing the whole value, so nested dictionaries and arrays are overwritten
		/// rather than merged.
		/// </summary>
		private void handlePlistAdditions( string pathToAdditionsFile )
		{
			var pathToPlist = Path.Combine( _pathToBuiltProject, "Info.plist" );

			// iterate over the additions
			var plistAdditions = new PlistDocument();
			plistAdditions.ReadFromFile( pathToAdditionsFile );

			// iterate over the plist we will make changes to
			var existingPlistDoc = new PlistDocument();
			existingPlistDoc.ReadFromFile( pathToPlist );

			foreach( var plistVal in plistAdditions.root.values )
			{
				// handled in plugins
				if( plistVal.Key == "plistKeys" )
					continue;

				// Only these five value types are copied; an entry of any other type is ignored
				// without a log.
				if( plistVal.Value is PlistElementString )
				{
					existingPlistDoc.root[plistVal.Key] = plistVal.Value as PlistElementString;
				}
				else if( plistVal.Value is PlistElementBoolean )
				{
					existingPlistDoc.root[plistVal.Key] = plistVal.Value as PlistElementBoolean;
				}
				else if( plistVal.Value is PlistElementArray )
				{
					existingPlistDoc.root[plistVal.Key] = plistVal.Value as PlistElementArray;
				}
				else if( plistVal.Value is PlistElementInteger )
				{
					existingPlistDoc.root[plistVal.Key] = plistVal.Value as PlistElementInteger;
				}
				else if( plistVal.Value is PlistElementDict )
				{
					existingPlistDoc.root[plistVal.Key] = plistVal.Value as PlistElementDict;
				}
			}

			// Info.plist is written here, before process writes the project file.
			existingPlistDoc.WriteToFile( pathToPlist );
		}


		/// <summary>
		/// Adds one file as a build file on both targets, grouped under pluginFolderName; a .a file
		/// also gets its folder added to LIBRARY_SEARCH_PATHS.
		/// </summary>
		private void addSourceFile( string pluginFolderName, string pathToSourceFile )
		{
			string compileFlags = null;
			if( _isUnity5 )
			{
				// .m files always get -fno-objc-arc, while .mm files get it only when isFileNonArc
				// finds a manual retain or release call in them.
				if( Path.GetExtension( pathToSourceFile ) == ".m" || ( Path.GetExtension( pathToSourceFile ) == ".mm" && isFileNonArc( pathToSourceFile ) ) )
				{
					logHigh( "setting non-arc flag for file: " + Path.GetFileName( pathToSourceFile ) );
					compileFlags = "-fno-objc-arc";
				}
			}

			// if AddAllFilesIntoXcodeProject is false we need to massage the path
			var fileRef = makePathRelativeToXcodeProject( pathToSourceFile );
			// Example: the relative path '../proj/Assets/Editor/Prime31/Foo/x.m' becomes
			// '../../proj/Assets/Editor/Prime31/Foo/x.m'.
			if( !_shouldCopyFilesIntoXcodeProject )
				fileRef = "../" + fileRef;

			// AddFile returns a File and AddFileToBuild returns a Build File
			var fileGuid = _project.AddFile( fileRef, pluginFolderName + "/" + Path.GetFileName( pathToSourceFile ) );
			_project.AddFileToBuild( _targetGuids, fileGuid, compileFlags );

			// if we came in with a library add it to LIBRARY_SEARCH_PATHS
			if( Path.GetExtension( pathToSourceFile ) == ".a" )
			{
				logHigh( "adding library search path for: " + Path.GetFileName( pathToSourceFile ) );
				// Removing the file name leaves its folder with a trailing '/', e.g.
				// '.../Foo/libfoo.a' gives '.../Foo/', which is then made relative in the same way
				// as the file.
				var dirName = makePathRelativeToXcodeProject( pathToSourceFile.Replace( Path.GetFileName( pathToSourceFile ), string.Empty ) );

				// if AddAllFilesIntoXcodeProject is false we need to massage the path
				if( !_shouldCopyFilesIntoXcodeProject )
					dirName = "../" + dirName;

				_project.AddBuildProperty( _targetGuids, "LIBRARY_SEARCH_PATHS", dirName );
			}
		}


		private void addLocalFramework( string frameworkPath, string pluginFolderName )
		{
			var frameworkName = Path.GetFileName( frameworkPath );
			// Example: '.../Foo/Bar.framework' yields dirName '.../Foo/' for
			// FRAMEWORK_SEARCH_PATHS and the full path for the file reference, both made relative
			// to the build folder.
			var dirName = makePathRelativeToXcodeProject( frameworkPath.Replace( frameworkName, string.Empty ) );
			frameworkPath = makePathRelativeToXcodeProject( frameworkPath );

			// if AddAllFilesIntoXcodeProject is false we need to massage the path
			if( !_shouldCopyFilesIntoXcodeProject )
			{
				dirName = "../" + dirName;
				frameworkPath = "../" + frameworkPath;
			}

			logHigh( "adding project local framework: " + frameworkName );
			logHigh( "adding framework search path for framework: " + frameworkName );

			// AddFile returns a File and AddFileToBuild returns a Build File
			var fileGuid = _project.AddFile( frameworkPath, pluginFolderName + "/" + frameworkName );
			_project.AddFileToBuild( _targetGuids, fileGuid, null );

			_project.AddBuildProperty( _targetGuids, "FRAMEWORK_SEARCH_PATHS", dirName );
		}


		private void addBundle( string bundlePath, string pluginFolderName )
		{
			logHigh( "adding bundle: " + Path.GetFileName( bundlePath ) );

			// if AddAllFilesIntoXcodeProject is false we need to massage the path
			var bundleRef = makePathRelativeToXcodeProject( bundlePath );
			if( !_shouldCopyFilesIntoXcodeProject )
				bundleRef = "../" + bundleRef;

			// AddFile returns a File and AddFileToBuild returns a Build File
			var fileGuid = _project.AddFile( bundleRef, pluginFolderName + "/" + Path.GetFileName( bundlePath ) );
			_project.AddFileToBuild( _targetGuids, fileGuid, null );
		}


		private void addFramework( string framework, bool isWeakLinked )
		{
			// Config entries may leave out the suffix: 'Security' becomes 'Security.framework',
			// and 'Security.framework' is left as it is.
			if( !framework.EndsWith( ".framework" ) )
				framework += ".framework";

			logHigh( "adding framework: " + framework );
			_project.AddFrameworkToProject( _targetGuids, framework, isWeakLinked );
		}


		/// <summary>
		/// A name that HasDylib already reports is skipped without a log, so a library listed by
		/// several plugins is added once.
		/// </summary>
		private void addDylib( string dylib )
		{
			// vast majority of cases we wont double-add dylibs so check before adding it
			if( !_project.HasDylib( dylib ) )
			{
				logHigh( "adding dynamic library: " + dylib );
				_project.AddDylibToProject( _targetGuids, dylib );
			}
		}


		/// <summary>
		/// Treats a file as manually reference-counted if its text contains any of four call
		/// patterns; the whole file is read into memory, and a match inside a comment or a string
		/// counts too.
		/// </summary>
		bool isFileNonArc( string pathToFile )
		{
			var mrcSignalWords = new string[] { " retain]", " release]", " autorelease]", "[super dealloc]" };
			var fileContents = File.ReadAllText( pathToFile );
			foreach( var signalWord in mrcSignalWords )
			{
				if( fileContents.Contains( signalWord ) )
					return true;
			}
			return false;
		}


		/// <summary>
		/// Uri.MakeRelativeUri on two absolute paths yields a relative path: reference '/a/build/'
		/// and file '/a/proj/P/x.m' give '../proj/P/x.m'. The trailing '/' on the reference makes
		/// the build folder itself the base, not its parent.
		/// </summary>
		string makePathRelativeToXcodeProject( string filePath )
		{
			logHigh( "referencePath: {0}, filePath: {1}", _pathToBuiltProject, filePath );

			try
			{
				// plugins will come in with a full path to the folder outside the Xcode project. We compute the relative link to support any OS.
				Uri referenceUri = new Uri( _pathToBuiltProject );
				Uri fileUri = new Uri( filePath );
				return referenceUri.MakeRelativeUri( fileUri ).ToString();
			}
			catch( Exception exc )
			{
				logHigh( "Pooped ourself attempting to create a Uri from a path. Going to return filePath direction instead: " + exc );
			}

			// If either path cannot form a Uri, the input path is returned unchanged.
			return filePath;
		}


		/// <summary>
		/// Recreates source under target, subfolders first and then files, skipping .meta,
		/// .DS_Store and thumbs.db in any case. FileInfo.CopyTo without overwrite throws if the
		/// file already exists, and handlePlugin calls this only for a newly created folder.
		/// </summary>
		public static void deepCopyDirectory( DirectoryInfo source, DirectoryInfo target )
		{
			// copy all subdirectories from source to target and call ourself on the more detailed folder
			foreach( var dir in source.GetDirectories() )
				deepCopyDirectory( dir, target.CreateSubdirectory( dir.Name ) );


			// copy all files from source to target
			foreach( var file in source.GetFiles() )
			{
				if( file.Extension != ".meta" && file.Extension != ".DS_Store" && file.Name.ToLower() != "thumbs.db" )
					file.CopyTo( Path.Combine( target.FullName, file.Name ) );
			}
		}


		#region Log methods

		private void log( string message )
		{
			UnityEngine.Debug.Log( message );
		}


		/// <summary>
		/// Detail logs print only when the flag given to the constructor is set.
		/// </summary>
		private void logHigh( string message )
		{
			if( _enableHighDetailLogs )
				UnityEngine.Debug.Log( message );
		}


		/// <summary>
		/// string.Format runs only when detail logging is on.
		/// </summary>
		private void logHigh( string format, params object[] args )
		{
			if( _enableHighDetailLogs )
				UnityEngine.Debug.Log( string.Format( format, args ) );
		}

		#endregion
	}
}
