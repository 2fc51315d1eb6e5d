/*
 * Writes Assets/Plugins/Android/AndroidManifest.xml in its plainest working form: an application
 * whose launcher activity is Unity's player activity.
 */
using System.IO;
using UnityEditor;
using UnityEngine;

namespace ZendeNor
{
	public static class ManifestGenerator
	{
		const string MANIFEST = @"<?xml version=""1.0"" encoding=""utf-8""?>
<manifest xmlns:android=""http://schemas.android.com/apk/res/android"" package=""com.unity3d.player"" android:installLocation=""preferExternal"">
	<application android:icon=""@drawable/app_icon"" android:label=""@string/app_name"">
		<activity android:name=""com.unity3d.player.UnityPlayerActivity"" android:label=""@string/app_name"">
			<intent-filter>
				<action android:name=""android.intent.action.MAIN"" />
				<category android:name=""android.intent.category.LAUNCHER"" />
			</intent-filter>
			<meta-data android:name=""unityplayer.UnityActivity"" android:value=""true"" />
		</activity>
	</application>
</manifest>
";


		/// <summary>
		/// Writes the manifest when it is missing, or always when overwriteExisting is set; with
		/// showConfirmation the user is told where it was written. Returns true when it wrote it.
		/// </summary>
		public static bool generateManifest( bool overwriteExisting, bool showConfirmation )
		{
			var folder = Path.Combine( Application.dataPath, "Plugins/Android" );
			var path = Path.Combine( folder, "AndroidManifest.xml" );
			if( File.Exists( path ) && !overwriteExisting )
				return false;

			Directory.CreateDirectory( folder );
			File.WriteAllText( path, MANIFEST );

			if( showConfirmation )
				EditorUtility.DisplayDialog( "AndroidManifest.xml", "The AndroidManifest.xml file was written to " + path, "OK" );
			return true;
		}
	}
}
