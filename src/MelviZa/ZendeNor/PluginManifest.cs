/*
 * The manifest of an installed plugin, read from a .json file of the plug-in's PluginManifests
 * folder: which plugin and version is installed, the latest known version and where to get it,
 * and the plugin's files (project paths) that Uninstall removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEngine;


namespace ZendeNor
{
	[System.Serializable]
	public class PluginManifest
	{
		public string platform;
		public string pluginName;
		public string itemNumber;
		public string version;
		public string latestVersion;
		public string link;
		public List<string> files = new List<string>();


		static string manifestFolder { get { return Path.Combine( Application.dataPath, "Editor/Prime31/PluginManifests" ); } }


		/// <summary>
		/// Draws the plugin's row; returns true when the plugin was uninstalled, so the list
		/// reloads.
		/// </summary>
		public bool onGUI()
		{
			var removed = false;
			EditorGUILayout.BeginHorizontal();
			EditorGUILayout.LabelField( string.Format( "{0}  installed: {1}  latest: {2}", pluginName, version, string.IsNullOrEmpty( latestVersion ) ? "?" : latestVersion ) );

			if( isUpdateAvailable() && GUILayout.Button( "Update", GUILayout.Width( 90 ) ) )
			{
				try
				{
					var destination = Path.Combine( Path.GetTempPath(), pluginName.Replace( " ", string.Empty ) + ".unitypackage" );
					PluginManagerWizard.fetchUnitypackage( ServiceSettings.url( link ), destination, "Fetching " + pluginName + "...", true );
				}
				catch( Exception e )
				{
					EditorUtility.DisplayDialog( "Error Updating Plugin", e.Message, "Close" );
				}
			}

			if( GUILayout.Button( "Uninstall", GUILayout.Width( 90 ) ) && EditorUtility.DisplayDialog( "Uninstall " + pluginName, "Remove the files of " + pluginName + " from the project? Shared files stay.", "Uninstall", "Cancel" ) )
			{
				uninstall();
				removed = true;
			}

			EditorGUILayout.EndHorizontal();
			return removed;
		}


		bool isUpdateAvailable()
		{
			Version installed, latest;
			return !string.IsNullOrEmpty( link ) && Version.TryParse( version, out installed ) && Version.TryParse( latestVersion, out latest ) && latest > installed;
		}


		/// <summary>
		/// Deletes the plugin's files with their .meta and then its manifest. A path that another
		/// manifest lists, or a folder holding such a path, is shared and stays.
		/// </summary>
		void uninstall()
		{
			var projectFolder = Path.GetDirectoryName( Application.dataPath );
			var shared = new List<string>();
			string ownManifest = null;
			foreach( var file in Directory.GetFiles( manifestFolder, "*.json" ) )
			{
				var other = Json.decode<PluginManifest>( File.ReadAllText( file ), null );
				if( other.platform == platform && other.pluginName == pluginName )
					ownManifest = file;
				else if( other.files != null )
					shared.AddRange( other.files );
			}

			foreach( var file in files ?? new List<string>() )
			{
				if( shared.Any( s => s == file || s.StartsWith( file.TrimEnd( '/' ) + "/" ) ) )
					continue;

				var path = Path.Combine( projectFolder, file );
				if( File.Exists( path ) )
					File.Delete( path );
				else if( Directory.Exists( path ) )
					Directory.Delete( path, true );
				else
					continue;

				File.Delete( path + ".meta" );
				Debug.Log( "uninstalled " + file );
			}

			if( ownManifest != null )
			{
				File.Delete( ownManifest );
				File.Delete( ownManifest + ".meta" );
			}
		}
	}
}
