/*
 * Warns in the Unity console when a newer version of the editor tools is published, pinging at
 * most once every 8 hours. The last check time is stored in EditorPrefs as seconds since the Unix
 * epoch. A fetched version string is compared with the version of MelviZa.dll, and any exception
 * ends the check silently.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEditor;
using UnityEngine;


namespace ZendeNor
{
	public static class MenuItemUpToDateChecker
	{
		const string LAST_MENUITEM_CHECK_PREFS_KEY = "P31LastMenuItemCheck";


		public static void checkIfMenuItemIsUpToDate()
		{
			try
			{
				var lastMenuItemCheck = EditorPrefs.GetString( LAST_MENUITEM_CHECK_PREFS_KEY, string.Empty );
				if( lastMenuItemCheck != string.Empty )
				{
					var lastUpdateDateTime = new System.DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ).AddSeconds( double.Parse( lastMenuItemCheck ) );

					// dont ping more than once every 8 hours
					if( ( System.DateTime.Now - lastUpdateDateTime ).TotalHours < 8 )
						return;
				}

				var www = new WWW( ServiceSettings.url( "http://prime31.com/menuItemVersion.txt" ) );
				// Blocks the editor thread until the download finishes.
				while( !www.isDone )
					continue;

				if( www.error != null )
				{
					// A failed request still records the time, so the next attempt also waits 8
					// hours.
					var unixTimestamp = ( System.DateTime.Now - new System.DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ) ).TotalSeconds;
					EditorPrefs.SetString( LAST_MENUITEM_CHECK_PREFS_KEY, unixTimestamp.ToString() );
					return;
				}

				var pluginPath = Path.Combine( Application.dataPath, "Editor/Prime31/MelviZa.dll" );
				var asm = Assembly.LoadFrom( pluginPath );
				var runningVersion = asm.GetName().Version;
				var availableVersion = new Version( www.text );

				var lastCheckDate = new System.DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
				var lastCheckTimestamp = ( System.DateTime.Now - lastCheckDate ).TotalSeconds;
				EditorPrefs.SetString( LAST_MENUITEM_CHECK_PREFS_KEY, lastCheckTimestamp.ToString() );

				if( runningVersion < availableVersion )
					Debug.LogWarning( "It looks like there is a newer version of the evvotra tools available. Run the 'update evvotra tools' menu item to get it." );
			}
			catch( System.Exception )
			{}
		}

	}
}
