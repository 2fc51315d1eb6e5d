/*
 * Rewrites the GUID line of each asset's .meta file so that it holds a GUID derived from the
 * asset's project-relative path. The main overload walks every file under a folder and skips meta
 * files and hidden files. When asked to, it only touches a fixed set of plugin and Play SDK paths.
 * The other overloads default to the Assets folder or process everything.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEditor;

namespace ZendeNor
{
	public class P31Unity5Fixxer
	{
		// replaces the GUID in the .meta file of every file under path with one derived from the file's project relative path.
		// If onlyModifyDllAndPlaySDKMetafiles is set only the plugin dll and Play SDK files are touched
		public static void fixProjectMetaGuids( string path, bool onlyModifyDllAndPlaySDKMetafiles )
		{
			string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
			// Captures the rest of the line after "guid: ".
			Regex guidRegex = new Regex("guid:\\s(.*)", RegexOptions.Compiled);

			foreach( string file in files )
			{
				if( file.EndsWith( ".meta" ) || file.Contains( "DS_Store" ) || Path.GetFileName( file ).StartsWith( "." ) )
					continue;

				if( onlyModifyDllAndPlaySDKMetafiles )
				{
					var filename = Path.GetFileName( file );
					// Only files that match one of these name or path patterns are kept.
					if( !file.Contains( "google-play-services_lib" ) && !filename.StartsWith( "P31PostProcessor" ) && !filename.StartsWith( "MelviZa.dll" ) && !filename.StartsWith( "P31RestKit" ) && !file.Contains( "Prime31Shared" ) && !file.Contains( "PluginManifests" ) )
					{
						continue;
					}
				}

				var localFilePath = FileUtil.GetProjectRelativePath( file );
				Guid guid = GuidUtility.Create( GuidUtility.UrlNamespace, localFilePath );
				// The dashes are removed, so the 36-character GUID text becomes 32 hex digits.
				string guidString = guid.ToString().Replace( "-", string.Empty );

				string metaFilePath = file + ".meta";
				// The .meta file is expected to exist next to each file; ReadAllText throws if it
				// doesn't, which ends the loop.
				string content = File.ReadAllText(metaFilePath);

				// Every match is replaced; a warning is logged first when the old value differs.
				content = guidRegex.Replace(content, delegate (Match m) {

					if( !m.ToString().Contains( guidString ) )
					{
						if( Path.GetFileName( file ).StartsWith( "DALMERIO" ) )
							Debug.LogWarning( "found GUID that doesnt match: " + m + ", file: " + localFilePath );
						else
							Debug.LogWarning( "found GUID that doesnt  match: " + m + ", file: " + localFilePath );
					}


					return "guid: " + guidString;
				});

				File.WriteAllText(metaFilePath, content);
			}
		}


		public static void fixProjectMetaGuids( bool onlyModifyDllAndPlaySDKMetafiles = false )
		{
			// Processes the whole Assets folder.
			fixProjectMetaGuids( Application.dataPath, onlyModifyDllAndPlaySDKMetafiles );
		}


		public static void fixProjectMetaGuids( string folder )
		{
			fixProjectMetaGuids( folder, false );
		}
	}
}
