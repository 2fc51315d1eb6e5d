/*
 * Stands in for Unity: the UnityEditor services that the plug-in calls. Dialogs and the file panel
 * print their text and read the answer from standard input; preferences live in one file of the
 * open project; builds copy a stand-in player output and run the build callbacks.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace UnityEditor
{
	/// <summary>
	/// Holds only three targets, where Unity's enum has many more, each with its own numeric value.
	/// </summary>
	public enum BuildTarget
	{
		iOS,
		Android,
		MetroPlayer
	}


	public enum BuildTargetGroup
	{
		Standalone,
		iOS,
		Android,
		Metro
	}


	[Flags]
	public enum BuildOptions
	{
		None = 0
	}


	public static class EditorUserBuildSettings
	{
		public static BuildTargetGroup selectedBuildTargetGroup { get; internal set; }

		internal static void select( BuildTarget target )
		{
			selectedBuildTargetGroup = target == BuildTarget.iOS ? BuildTargetGroup.iOS : target == BuildTarget.Android ? BuildTargetGroup.Android : BuildTargetGroup.Metro;
		}
	}


	public static class PlayerSettings
	{
		/// <summary>
		/// Unity gets and sets this name in the Player Settings; this stub can only read it, and it
		/// gives the project folder's name.
		/// </summary>
		public static string productName { get { return Path.GetFileName( StandInEditor.projectPath ); } }
	}


	public static class EditorUtility
	{
		static string _progress;

		public static bool DisplayDialog( string title, string message, string ok )
		{
			return DisplayDialog( title, message, ok, null );
		}


		public static bool DisplayDialog( string title, string message, string ok, string cancel )
		{
			Console.WriteLine( "Dialog: " + title );
			Console.WriteLine( "  " + message );
			if( cancel == null )
			{
				Console.WriteLine( "  [" + ok + "]" );
				return true;
			}

			Console.WriteLine( string.Format( "  {0} (y) / {1} (n)?", ok, cancel ) );
			var answer = StandInEditor.readLine().Trim().ToLowerInvariant();
			return answer == "y" || answer == "yes" || answer == ok.ToLowerInvariant();
		}


		public static string OpenFilePanel( string title, string directory, string extension )
		{
			Console.WriteLine( string.Format( "File panel: {0} (*.{1}, from {2}); type a path, or an empty line to cancel:", title, extension, directory ) );
			return StandInEditor.readLine().Trim();
		}


		public static void DisplayProgressBar( string title, string info, float progress )
		{
			DisplayCancelableProgressBar( title, info, progress );
		}


		public static bool DisplayCancelableProgressBar( string title, string info, float progress )
		{
			// printed once per message, since callers redraw the bar in tight loops
			if( _progress != title + info )
				Console.WriteLine( "Progress: " + title + ": " + info );
			_progress = title + info;
			// Never reports a cancel, where Unity returns true once the user presses Cancel.
			return false;
		}


		public static void ClearProgressBar()
		{
			_progress = null;
		}
	}


	public static class EditorPrefs
	{
		static Dictionary<string, string> _prefs;

		static string file { get { return Path.Combine( StandInEditor.projectPath, "Library", "EditorPrefs.json" ); } }

		static Dictionary<string, string> prefs
		{
			get
			{
				if( _prefs == null )
					_prefs = File.Exists( file ) ? JsonSerializer.Deserialize<Dictionary<string, string>>( File.ReadAllText( file ) ) : new Dictionary<string, string>();
				return _prefs;
			}
		}


		static void save( string key, string value )
		{
			lock( prefs )
			{
				prefs[key] = value;
				Directory.CreateDirectory( Path.GetDirectoryName( file ) );
				File.WriteAllText( file, JsonSerializer.Serialize( prefs ) );
			}
		}


		public static string GetString( string key, string defaultValue )
		{
			string value;
			return prefs.TryGetValue( key, out value ) ? value : defaultValue;
		}


		public static bool GetBool( string key, bool defaultValue )
		{
			string value;
			return prefs.TryGetValue( key, out value ) ? bool.Parse( value ) : defaultValue;
		}


		public static void SetString( string key, string value ) { save( key, value ); }
		public static void SetBool( string key, bool value ) { save( key, value.ToString() ); }
	}


	public static class Help
	{
		public static void BrowseURL( string url )
		{
			// Only prints the address; Unity opens it in the browser.
			Console.WriteLine( "BrowseURL: " + url );
		}
	}


	public static class FileUtil
	{
		public static string GetProjectRelativePath( string path )
		{
			var full = Path.GetFullPath( path ).Replace( '\\', '/' );
			var root = StandInEditor.projectPath.Replace( '\\', '/' ) + "/";
			return full.StartsWith( root ) ? full.Substring( root.Length ) : string.Empty;
		}
	}


	public static class Selection
	{
		static UnityEngine.Object[] _objects = new UnityEngine.Object[0];

		public static UnityEngine.Object[] objects
		{
			get { return _objects; }
			set
			{
				_objects = value;
				Console.WriteLine( "Selection (" + value.Length + "): " + string.Join( ", ", value.Select( o => o.name ) ) );
			}
		}
	}


	public static class AssetDatabase
	{
		static string fullPath( string assetPath )
		{
			return Path.Combine( StandInEditor.projectPath, assetPath );
		}


		public static string AssetPathToGUID( string path )
		{
			var meta = fullPath( path ) + ".meta";
			if( !File.Exists( meta ) )
				return string.Empty;
			var line = File.ReadAllLines( meta ).FirstOrDefault( l => l.StartsWith( "guid:" ) );
			return line == null ? string.Empty : line.Substring( 5 ).Trim();
		}


		/// <summary>
		/// The type argument is ignored: any asset with a meta file gives a plain object named by
		/// its path, not an instance of that type as in Unity.
		/// </summary>
		public static UnityEngine.Object LoadAssetAtPath( string assetPath, Type type )
		{
			var path = fullPath( assetPath );
			if( !File.Exists( path + ".meta" ) || !( File.Exists( path ) || Directory.Exists( path ) ) )
				return null;
			return new UnityEngine.Object { name = assetPath };
		}


		/// <summary>
		/// A .unitypackage is a gzipped tar with one folder per asset guid holding pathname (the
		/// asset's project path), asset (its bytes) and asset.meta.
		/// </summary>
		public static void ImportPackage( string packagePath, bool interactive )
		{
			var assets = new Dictionary<string, Dictionary<string, byte[]>>();
			using( var gzip = new GZipStream( File.OpenRead( packagePath ), CompressionMode.Decompress ) )
			using( var reader = new TarReader( gzip ) )
			{
				TarEntry entry;
				while( ( entry = reader.GetNextEntry() ) != null )
				{
					var parts = entry.Name.Trim( '/' ).Split( '/' );
					if( parts.Length != 2 || entry.DataStream == null )
						continue;
					if( !assets.ContainsKey( parts[0] ) )
						assets[parts[0]] = new Dictionary<string, byte[]>();
					var data = new MemoryStream();
					entry.DataStream.CopyTo( data );
					assets[parts[0]][parts[1]] = data.ToArray();
				}
			}

			var items = assets.Values.Where( a => a.ContainsKey( "pathname" ) ).ToList();
			Console.WriteLine( "Import package " + Path.GetFileName( packagePath ) + " (" + items.Count + " items):" );
			foreach( var item in items )
				Console.WriteLine( "  " + System.Text.Encoding.UTF8.GetString( item["pathname"] ).Split( '\n' )[0] );

			if( interactive )
			{
				Console.WriteLine( "Import these items (y) / cancel (n)?" );
				var answer = StandInEditor.readLine().Trim().ToLowerInvariant();
				if( answer != "y" && answer != "yes" )
					return;
			}

			foreach( var item in items )
			{
				var target = fullPath( System.Text.Encoding.UTF8.GetString( item["pathname"] ).Split( '\n' )[0].Trim() );
				if( item.ContainsKey( "asset" ) )
				{
					Directory.CreateDirectory( Path.GetDirectoryName( target ) );
					File.WriteAllBytes( target, item["asset"] );
				}
				else
				{
					Directory.CreateDirectory( target );
				}
				if( item.ContainsKey( "asset.meta" ) )
					File.WriteAllBytes( target + ".meta", item["asset.meta"] );
			}
			Console.WriteLine( "Imported " + items.Count + " items." );
		}
	}


	public static class BuildPipeline
	{
		/// <summary>
		/// Always succeeds with an empty string and ignores the options, and it runs every scene
		/// callback once per listed scene without loading any scene; Unity builds a real player and
		/// returns an error message when the build fails.
		/// </summary>
		public static string BuildPlayer( string[] levels, string locationPathName, BuildTarget target, BuildOptions options )
		{
			EditorUserBuildSettings.select( target );
			var location = Path.GetFullPath( locationPathName );
			Console.WriteLine( "Building " + target + " player into " + location );
			StandInEditor.copyPlayer( target, location );

			foreach( var scene in levels )
			{
				foreach( var method in StandInEditor.methodsWith<Callbacks.PostProcessSceneAttribute>() )
					StandInEditor.invoke( method );
			}

			// the callbacks get the location as the caller gave it, relative or not
			var callbacks = StandInEditor.methodsWith<Callbacks.PostProcessBuildAttribute>();
			foreach( var method in callbacks.OrderBy( m => m.GetCustomAttributes( typeof( Callbacks.PostProcessBuildAttribute ), false ).Cast<Callbacks.PostProcessBuildAttribute>().First().callbackOrder ) )
				StandInEditor.invoke( method, target, locationPathName );

			Console.WriteLine( "Build finished: " + location );
			return string.Empty;
		}
	}
}
