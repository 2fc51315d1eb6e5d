/*
 * Adds each native plugin's content to a built iOS Xcode project. processXcodeProject shows a
 * progress bar and creates an instance, and the constructor fixes up the build path. process then
 * finds every folder under Assets/Editor/Prime31 that holds a config.plist, loads project.pbxproj
 * once into _project, and walks each plugin folder, copying it into the build first if asked to.
 * Every file, framework, library and build property is applied to both the main and the test
 * target kept in _targetGuids. After the plugins are done, plistAdditions.plist entries are
 * written into the built Info.plist, and the pbxproj is saved last, so an exception that escapes
 * any earlier step leaves it unwritten.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEditor;
using UE.iOS.Xcode;


namespace UE.Xcode
{
	class XcodePostProcessor
	{
		bool _enableHighDetailLogs = false;

		PBXProject _project;
		string _pathToBuiltProject;
		string _editorFolder;
		string _prime31Folder;
		string _xcodeProjectFile;
		/// <summary>
		/// Holds the main app target and the test target; every project change below is applied to
		/// both.
		/// </summary>
		string[] _targetGuids;
		bool _isUnity5;
		bool _shouldCopyFilesIntoXcodeProject;

		private const string PROGRESS_BAR_TITLE = "prime[31] Post Processor";


		/// <summary>
		/// Makes the build path end in "/", which makePathRelativeToXcodeProject needs so that Uri
		/// treats it as a folder. A non-rooted path gets the project root (dataPath without
		/// "Assets", so ending in "/") put in front of it.
		/// </summary>
		public XcodePostProcessor( string pathToBuiltProject, bool enableHighDetailLogsForNewBuildSystem, bool shouldCopyFilesIntoXcodeProject )
		{
			_pathToBuiltProject = pathToBuiltProject;
			if( !_pathToBuiltProject.EndsWith( "/" ) )
				_pathToBuiltProject += "/";

			// this should never happen but it was reported that it does with Unity 5.2.1
			if( !Path.IsPathRooted( _pathToBuiltProject ) )
			{
				Debug.LogWarning( "found a non-rooted path to the built Xcode project. Attempting to make it absolute now. path: " + _pathToBuiltProject );
				_pathToBuiltProject = Application.dataPath.Substring( 0, Application.dataPath.Length - "Assets".Length ) + _pathToBuiltProject;
			}

			// setup our paths
			_xcodeProjectFile = Path.Combine( pathToBuiltProject, "Unity-iPhone.xcodeproj/project.pbxproj" );
			_editorFolder = Path.Combine( Application.dataPath, "Editor" );
			_prime31Folder = Path.Combine( _editorFolder, "Prime31" );

			// Any version string starting with "5" counts here. The flag controls whether
			// addSourceFile sets ARC compiler flags.
			_isUnity5 = Application.unityVersion.StartsWith( "5" );

			_enableHighDetailLogs = enableHighDetailLogsForNewBuildSystem;

			// we need to copy files into the project folder if we are on windows because Unity puts us into an alleged folder on Win but the project is actually 1 level up
			if( Application.platform == RuntimePlatform.WindowsEditor )
			{
				logHigh( "copying files into Xcode project folder because we are on Windows" );
				// The argument is overwritten before it is stored, so on Windows copying is on no
				// matter what the caller passed.
				shouldCopyFilesIntoXcodeProject = true;
			}

			_shouldCopyFilesIntoXcodeProject = shouldCopyFilesIntoXcodeProject;
		}


		// main entry point
		public static void processXcodeProject( string pathToBuiltProject, bool enableHighDetailLogsForNewBuildSystem, bool shouldCopyFilesIntoXcodeProject )
		{
			// The catch below swallows every exception, so ClearProgressBar runs after both
			// success and failure.
			EditorUtility.DisplayCancelableProgressBar( PROGRESS_BAR_TITLE, "Executing prime[31] post processor", 0f );

			try
			{
				var postProcessor = new XcodePostProcessor( pathToBuiltProject, enableHighDetailLogsForNewBuildSystem, shouldCopyFilesIntoXcodeProject );
				postProcessor.process();
			}
			catch( System.Exception e )
			{
				// Errors are logged, not rethrown, so the build itself continues.
				Debug.LogError( "error post processing plugins: " + e );
			}

			EditorUtility.ClearProgressBar();
		}


		private void process()
		{
			// get all categories with code in them
			var categoriesWithCode = Directory.GetDirectories( _prime31Folder ).Where( folder => {
				return Directory.GetFiles( folder ).Select( folderPath => Path.GetFileName( folderPath ) ).Contains( "config.plist" );
			});

			int totalPlugins = categoriesWithCode.Count();
			// With no plugins, the pbxproj is never read and the Info.plist additions are skipped
			// as well.
			if( totalPlugins == 0 )
			{
				logHigh( "bailing out on new post processor because there are no plugins to process" );
				return;
			}


			_project = new PBXProject();
			_project.ReadFromFile(_xcodeProjectFile);

			var mainTargetGuid = _project.TargetGuidByName( PBXProject.GetUnityTargetName() );
			var unityTestTargetGuid = _project.TargetGuidByName( PBXProject.GetUnityTestTargetName() );
			// Including the test target keeps plugin code linking there too; each add call loops
			// over both GUIDs.
			_targetGuids = new string[] { mainTargetGuid, unityTestTargetGuid };

			float count = 1f;
			foreach( var pluginFolderPath in categoriesWithCode )
			{
				// count++ gives the value before the increment, so with 4 plugins the bar reads
				// 0.25, 0.5, 0.75, 1.0.
				EditorUtility.DisplayCancelableProgressBar( PROGRESS_BAR_TITLE, "processing " + Path.GetFileName(pluginFolderPath), (count++ / totalPlugins) );
				handlePlugin( pluginFolderPath );
			}

			// process plist additions
			EditorUtility.DisplayCancelableProgressBar( PROGRESS_BAR_TITLE, "processing plists", (count++ / totalPlugins) );
			var pathToAdditionsFile = Path.Combine( _prime31Folder, "plistAdditions.plist" );
			if( File.Exists( pathToAdditionsFile ) )
				handlePlistAdditions( pathToAdditionsFile );

			// Only this call writes the accumulated project changes to disk.
			_project.WriteToFile(_xcodeProjectFile);
		}


		/// <summary>
		/// When copying is on, the plugin folder is copied into the build folder under its own
		/// name, but only if that folder is missing; an existing copy is reused as it is.
		/// </summary>
		private void handlePlugin( string pluginFolderPath )
		{
			var pluginFolderName = Path.GetFileName( pluginFolderPath );

			// we are copying every file in the project to make here. Windows is set to copy as well.
			if( _shouldCopyFilesIntoXcodeProject )
			{
				var pathToProjectFolder = Path.Combine( _pathToBuiltProject, pluginFolderName );
				if( !Directory.Exists( pathToProjectFolder ) )
				{
					deepCopyDirectory( new DirectoryInfo( pluginFolderPath ), Directory.CreateDirectory( pathToProjectFolder ) );
				}

				// From here on, paths point into the copy, so they resolve inside the Xcode
				// project.
				pluginFolderPath = pathToProjectFolder;
			}

			log( "Post processing " + pluginFolderName + " plugin" );
			// The folder name is used as the starting Xcode group path.
			addPluginFilesRecursively( pluginFolderPath, pluginFolderName );
		}


		// this method will handle all types of imports as well as pulling the config file out of the way
		private void addPluginFilesRecursively( string pluginFolderPath, string pluginFolderName )
		{
			logHigh( "adding files from folder: " + Path.GetFileName( pluginFolderPath ) );

			// somehow dragging files out of our folder structure we end up with a bunch of random .meta DS_Store files lurking around
			var files = Directory.GetFiles( pluginFolderPath ).Where( file => Path.GetExtension( file ) != ".meta" ).Where( file => Path.GetExtension( file ) != ".DS_Store" );
			foreach( var file in files )
			{
				var filename = Path.GetFileName( file );

				// A config.plist at any depth is read for settings and is not added to the project
				// as a file.
				if( filename == "config.plist" )
				{
					handleConfigFile( file );
				}
				else
				{
					logHigh( "adding file: " + Path.GetFileName( file ) );
					// Failures are caught per file, so one bad file doesn't stop the others.
					try
					{
						addSourceFile( pluginFolderName, file );
					}
					catch( Exception e )
					{
						Debug.LogError( "Exception attempting to add source file: " + file + ": " + e );
					}
				}
			}


			// iterate any subfolders and call this method on them. This handles folders and frameworks that are part of the root plugin code
			foreach( var folder in Directory.GetDirectories( pluginFolderPath ) )
			{
				// The suffix test has no dot, so any folder whose name ends in "framework" or
				// "bundle" counts. Such folders are added whole and not descended into.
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
					// The group path grows with each level, e.g. "Foo" becomes "Foo/Sub".
					addPluginFilesRecursively( folder, pluginFolderName + "/" + Path.GetFileName( folder ) );
				}
			}
		}


		// reads the config.plist and handles any additions that it sees
		private void handleConfigFile( string pathToConfigFile )
		{
			// 1. add build properties and flags and crap that we will need
			PlistDocument doc = new PlistDocument();
			doc.ReadFromFile( pathToConfigFile );
			// The plist root is expected to be a dictionary.
			PlistElementDict pluginDict = doc.root.AsDict();

			// next, iterate the possible keys
			// 1b.) get any frameworks we need to weak link against
			PlistElement weakFrameworks = pluginDict["weakLinkFrameworks"];
			// A value that is null or not an array is skipped. Non-string elements are logged and
			// skipped.
			if( weakFrameworks != null && weakFrameworks is PlistElementArray )
			{
				var frameworkArray = weakFrameworks as PlistElementArray;
				foreach( var element in frameworkArray.values )
				{
					if( element is PlistElementString )
					{
						var framework = element as PlistElementString;
						// true marks the framework as weak linked.
						addFramework( framework.value, true );
					}
					else
					{
						Debug.LogError( "found invalid element in weakFrameworks: " + element );
					}
				}
			}


			// 1c.) get any frameworks we need to link against
			PlistElement frameworks = pluginDict["requiredFrameworks"];
			if( frameworks != null && frameworks is PlistElementArray )
			{
				var frameworkArray = frameworks as PlistElementArray;
				foreach( var element in frameworkArray.values )
				{
					if( element is PlistElementString )
					{
						var framework = element as PlistElementString;
						addFramework( framework.value, false );
					}
					else
					{
						Debug.LogError( "found invalid element in requiredFrameworks: " + element );
					}
				}
			}


			// 1d.) any linker flags we need
			PlistElement linkerFlags = pluginDict["linkerFlags"];
			if( linkerFlags != null && linkerFlags is PlistElementArray )
			{
				var flags = linkerFlags as PlistElementArray;
				foreach( var element in flags.values )
				{
					if( element is PlistElementString )
					{
						var flag = ( element as PlistElementString ).value;
						logHigh( "adding linker flag: " + flag );
						// Each flag is appended to OTHER_LDFLAGS of both targets.
						_project.AddBuildProperty(_targetGuids, "OTHER_LDFLAGS", flag );
					}
					else
					{
						Debug.LogError( "found invalid element in linkerFlags: " + element );
					}
				}
			}


			// 1e.) dynamic libraries
			PlistElement dynamicLibraries = pluginDict["dynamicLibraries"];
			if( dynamicLibraries != null && dynamicLibraries is PlistElementArray )
			{
				var libs = dynamicLibraries as PlistElementArray;
				foreach( var element in libs.values )
				{
					if( element is PlistElementString )
					{
						// The library name is passed through unchanged; see addDylib.
						addDylib( ( element as PlistElementString ).value );
					}
					else
					{
						Debug.LogError( "found invalid element in dynamicLibraries: " + element );
					}
				}
			}

			// exceptions
			PlistElement enableExceptions = pluginDict["enableExceptions"];
			// Only a boolean true turns exceptions on; false or a non-boolean value leaves the
			// setting alone.
			if( enableExceptions != null && enableExceptions is PlistElementBoolean && ( enableExceptions as PlistElementBoolean ).value )
			{
				logHigh( "enabling Obj-C exceptions" );
				_project.AddBuildProperty( _targetGuids, "GCC_ENABLE_OBJC_EXCEPTIONS", "YES" );
			}
		}


		/// <summary>
		/// Copies top-level entries into the built Info.plist and replaces any existing value with
		/// the same key as a whole, so arrays and dicts are not merged. Only string, boolean,
		/// array, integer and dict values are copied; other types are dropped.
		/// </summary>
		private void handlePlistAdditions( string pathToAdditionsFile )
		{
			var infoPlistPath = Path.Combine( _pathToBuiltProject, "Info.plist" );

			PlistDocument srcPlist = new PlistDocument();
			srcPlist.ReadFromFile( pathToAdditionsFile );

			PlistDocument destPlist = new PlistDocument();
			destPlist.ReadFromFile( infoPlistPath );

			foreach( var pair in srcPlist.root.values )
			{
				// we ignore the plistKeys element
				if( pair.Key == "plistKeys" )
					continue;

				if( pair.Value is PlistElementString )
				{
					destPlist.root[pair.Key] = pair.Value as PlistElementString;
				}
				else if( pair.Value is PlistElementBoolean )
				{
					destPlist.root[pair.Key] = pair.Value as PlistElementBoolean;
				}
				else if( pair.Value is PlistElementArray )
				{
					destPlist.root[pair.Key] = pair.Value as PlistElementArray;
				}
				else if( pair.Value is PlistElementInteger )
				{
					destPlist.root[pair.Key] = pair.Value as PlistElementInteger;
				}
				else if( pair.Value is PlistElementDict )
				{
					destPlist.root[pair.Key] = pair.Value as PlistElementDict;
				}
			}

			// Info.plist is written here, before the pbxproj.
			destPlist.WriteToFile( infoPlistPath );
		}


		private void addSourceFile( string pluginFolderName, string pathToSourceFile )
		{
			// Stays null (no per-file flags) unless this is Unity 5 and the file is a .m, or a .mm
			// that isFileNonArc flags; then it is -fno-objc-arc.
			string compilerFlags = null;

			// set the flags for the file if not using ARC and on Unity5
			if( _isUnity5 )
			{
				// veeery simple check for .m files. Not Obj-C++, so just using the base .m
				if( 
					( Path.GetExtension( pathToSourceFile ) == ".m" ) ||
					( Path.GetExtension( pathToSourceFile ) == ".mm" && isFileNonArc( pathToSourceFile ) )
				)
				{
					logHigh( "setting non-arc flag for file: " + Path.GetFileName( pathToSourceFile ) );
					compilerFlags = "-fno-objc-arc";
				}
			}


			// add the file create a PBXBuildFile for it
			var relativePath = makePathRelativeToXcodeProject( pathToSourceFile );
			// Files that were not copied get "../" in front of their relative path; copied files
			// use the path as it is.
			if( !_shouldCopyFilesIntoXcodeProject )
				relativePath = "../" + relativePath;

			// The group path follows the plugin's folder structure, e.g. "Foo/Sub/a.m".
			var fileGuid = _project.AddFile( relativePath, pluginFolderName + "/" + Path.GetFileName( pathToSourceFile ) );
			foreach( var guid in _targetGuids )
			{
				// Every file, including .a libraries and resources, goes into both targets' builds
				// with the same flags.
				_project.AddFileToBuildWithFlags( guid, fileGuid, compilerFlags );
			}


			// special case for .a libs. Add the path for it to the build properties
			if( Path.GetExtension( pathToSourceFile ) == ".a" )
			{
				logHigh( "adding library search path for: " + Path.GetFileName( pathToSourceFile ) );
				// Gives the library's folder, e.g. build "/b/" and "/b/Foo/libX.a" give "Foo/".
				var libPath = makePathRelativeToXcodeProject( pathToSourceFile.Replace( Path.GetFileName( pathToSourceFile ), string.Empty ) );
				if( !_shouldCopyFilesIntoXcodeProject )
					libPath = "../" + libPath;

				_project.AddBuildProperty( _targetGuids, "LIBRARY_SEARCH_PATHS", libPath );
			}
		}


		// frameworks have special case handling to add their absolute path via a build property
		private void addLocalFramework( string frameworkPath, string pluginFolderName )
		{
			var frameworkFileName = Path.GetFileName( frameworkPath );
			// Holds the framework's containing folder relative to the project, e.g.
			// "/b/Foo/X.framework" gives "Foo/".
			var frameworkFolder = makePathRelativeToXcodeProject( frameworkPath.Replace( frameworkFileName, string.Empty ) );

			frameworkPath = makePathRelativeToXcodeProject( frameworkPath );
			if( !_shouldCopyFilesIntoXcodeProject )
			{
				frameworkFolder = "../" + frameworkFolder;
				frameworkPath = "../" + frameworkPath;
			}

			logHigh( "adding project local framework: " + frameworkFileName );
			logHigh( "adding framework search path for framework: " + frameworkFileName );

			var fileGuid = _project.AddFile( frameworkPath, pluginFolderName + "/" + frameworkFileName );
			foreach( var guid in _targetGuids )
			{
				_project.AddFileToBuild( guid, fileGuid );
			}

			// The search path points at the containing folder, while the file reference points at
			// the framework itself.
			_project.AddBuildProperty( _targetGuids, "FRAMEWORK_SEARCH_PATHS", frameworkFolder );
		}


		private void addBundle( string bundlePath, string pluginFolderName )
		{
			logHigh( "adding bundle: " + Path.GetFileName( bundlePath ) );

			// Bundles only get a file reference and target membership; like the other add methods,
			// uncopied ones get the "../" prefix.
			var relativePath = makePathRelativeToXcodeProject( bundlePath );
			if( !_shouldCopyFilesIntoXcodeProject )
				relativePath = "../" + relativePath;

			var fileGuid = _project.AddFile( relativePath, pluginFolderName + "/" + Path.GetFileName( bundlePath ) );
			foreach( var guid in _targetGuids )
			{
				_project.AddFileToBuild( guid, fileGuid );
			}
		}


		private void addFramework( string framework, bool isWeakLinked )
		{
			// A bare name is completed, e.g. "Security" becomes "Security.framework".
			if( !framework.EndsWith( ".framework" ) )
				framework += ".framework";

			logHigh( "adding framework: " + framework );
			foreach( var guid in _targetGuids )
			{
				_project.AddFrameworkToProject( guid, framework, isWeakLinked );
			}
		}


		private void addDylib( string dylib )
		{
			logHigh( "adding dynamic library: " + dylib );
			foreach( var guid in _targetGuids )
			{
				// The name is used as given; no extension is added.
				_project.AddDylibToProject( guid, dylib );
			}
		}


		// checks the file for manual memory management calls
		private bool isFileNonArc( string pathToFile )
		{
			// these are the keywords we check for at the moment
			var nonArcKeywords = new string[] 
			{
				" retain]",
				" release]",
				" autorelease]",
				"[super dealloc]"
			};

			// A plain substring match over the whole file, so matches inside comments and strings
			// count too. The first hit returns true.
			var text = File.ReadAllText( pathToFile );
			foreach( var key in nonArcKeywords )
			{
				if( text.Contains( key ) )
					return true;
			}

			return false;
		}


		// the files we are iterating will be in the project root or subfolders of the project root. We need to calculate the relative path between the project directory and the file
		string makePathRelativeToXcodeProject( string filePath )
		{
			logHigh( 
				"referencePath: " + _pathToBuiltProject +
				", filePath: " + filePath
			);

			try
			{
				var referenceUri = new Uri( _pathToBuiltProject );
				var fileUri = new Uri( filePath );
				// Because the base ends in "/", base "/b/" and file "/b/Foo/a.m" give "Foo/a.m",
				// and a file outside the base gives a "../" form. The result is URI-escaped, so a
				// space comes back as "%20".
				return referenceUri.MakeRelativeUri( fileUri ).ToString();
			}
			catch( System.Exception e )
			{
				logHigh( "Pooped ourself attempting to create a Uri from a path. Going to return filePath direction instead: " + e );
			}


			// If Uri can't parse either path, the input path is returned unchanged.
			return filePath;
		}


		/// <summary>
		/// Copies subfolders first, then files. It skips .meta, .DS_Store and thumbs.db, the last
		/// in any letter case.
		/// </summary>
		public static void deepCopyDirectory( DirectoryInfo source, DirectoryInfo target )
		{
			// recursively copy all subfolders
			foreach( DirectoryInfo dir in source.GetDirectories() )
				deepCopyDirectory( dir, target.CreateSubdirectory( dir.Name ) );

			// copy all files
			foreach( FileInfo file in source.GetFiles() )
			{
				if( file.Extension == ".meta" || file.Extension == ".DS_Store" || file.Name.ToLower() == "thumbs.db" )
					continue;
				// CopyTo without overwrite throws if the target exists. handlePlugin only calls
				// this on a newly created folder.
				file.CopyTo( Path.Combine( target.FullName, file.Name ) );
			}
		}


		#region Logging
		void log( string message )
		{
			Debug.Log( message );
		}


		// only logs if high detail is enabled
		void logHigh( string message )
		{
			if( _enableHighDetailLogs )
				Debug.Log( message );
		}
	
	
		// only logs if high detail is enabled
		void logHigh( string format, params object[] args )
		{
			if( _enableHighDetailLogs )
				Debug.Log( string.Format( format, args ) );
		}
		#endregion
	}
}
