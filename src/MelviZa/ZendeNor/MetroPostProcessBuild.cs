using System;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Callbacks;
using UnityEngine;

using BuildTarget = UnityEditor.BuildTarget;


namespace ZendeNor
{
	public class MetroPostProcessBuild : MonoBehaviour
	{
		
		[PostProcessBuild]
		static void onPostProcessBuildPlayer( BuildTarget target, string pathToBuiltProject )
		{
			// fishing for Missing DLL errors in the Unity Console when building for Metro apps
			var metroTargets = new string[] { "metroplayer", "metroplayerx86", "metroplayerx64", "metroplayerarm" };
			if( metroTargets.Contains( target.ToString().ToLower() ) || target.ToString().ToLower().StartsWith( "metro" ) )
			{
				try
				{
					// check for P31 DLLs first
					var metroDir = Path.Combine( Application.dataPath, "Plugins/Metro" );
					if( !Directory.Exists( metroDir ) )
						return;

					var dllCount = Directory.GetFiles( metroDir, "P31*.dll" ).Where( p => !p.Contains( "P31RestKit.dll" ) ).Count();
					if( dllCount == 0 )
						return;

					// the build type needs to be VS C# project. Fail if we come across any other type
					if( !isMetroBuildTypeSetCorrectly() )
					{
						EditorUtility.DisplayDialog( "Windows Store Project Configuration Error", "evvotra plugins require that your Windows Store Apps be set to the XAML C# Solution build type. Please make the change in the Build Settings and rebuild your project.", "OK" );
						return;
					}

					var processor = new VSProjectEditor( pathToBuiltProject );
					processor.processMetro();

					var appManifestEditor = new AppManifestEditor( pathToBuiltProject );
					appManifestEditor.process();

					prepAppXamlFile( pathToBuiltProject );

					// DLL hacks
					handleDllHacks( "Metro", pathToBuiltProject );
				}
				catch( System.Exception e )
				{
					Debug.LogError( e );
					EditorUtility.DisplayDialog( "Error Modifying csproj or appxmanifest File", "See the log console for the Exception encountered", "OK" );
				}
			}
		}


		static bool isMetroBuildTypeSetCorrectly()
		{
			// note that this code can execute when using older versions of Unity that dont contain this method
			var type = Type.GetType( "UnityEditor.EditorUserBuildSettings, UnityEditor, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null" );
			if( type != null )
			{
				var buildTypeProp = type.GetProperty( "metroBuildType" );
				if( buildTypeProp != null )
				{
					var val = buildTypeProp.GetValue( null, null );
					if( val != null )
						return val.ToString() == "VisualStudioCSharp";
				}
			}
			return true;
		}


		// calls the UIHelper.init method at startup
		static void prepAppXamlFile( string pathToBuiltProject )
		{
			var matcher = "Prime31.MetroHelpers.UIHelper.initialize( ( action ) => appCallbacks.InvokeOnAppThread( () => action(), false ) );";
			// the output folder drops the spaces of the product name, as handleDllHacks notes
			var appXamlPath = Path.Combine( pathToBuiltProject, PlayerSettings.productName.Replace( " ", string.Empty ) + "/App.xaml.cs" );
			if( File.Exists( appXamlPath ) )
			{
				var needsEditing = true;
				var lastWindowCurrentActivateLocation = 0;
				var lines = File.ReadAllLines( appXamlPath );
				for( var i = 0; i < lines.Length; i++ )
				{
					var line = lines[i];
					if( line.Contains( matcher ) )
					{
						needsEditing = false;
						break;
					}

					if( line.Contains( "Window.Current.Activate();" ) )
						lastWindowCurrentActivateLocation = i;
				}

				if( needsEditing )
				{
					var linesList = new System.Collections.Generic.List<string>( lines );
					linesList.Insert( lastWindowCurrentActivateLocation + 1, "\t\t\t" + matcher );
					File.WriteAllLines( appXamlPath, linesList.ToArray() );

					Debug.Log( "added init line to App.xaml.cs" );
				}
			}
		}


		#region Unity Dll Hack Workaround for Metro AddLib/CopyDLL functions

		// we copy all dlls with a .hack extension into place. It is silly but for  now it is the only way to fool
		// Unity into thinking it placed the files. Be sure to remove the .hack extension
		internal static void handleDllHacks( string pluginsSubfolder, string pathToBuiltProject )
		{
			// the output folder does not let us locate the generated csproj file if there are spaces in the name for some reason.
			// Unity bug it seems. Trim the spaces here so we can find the output folder
			var pathToBuildDirectory = Path.Combine( pathToBuiltProject, PlayerSettings.productName.Replace( " ", string.Empty ) );
			// C++ projects dont put the output in a subdirectory of productName!
			if( !Directory.Exists( pathToBuildDirectory ) )
			{
				// one bug report suggested the right path was this if a bundleIdentifier was not supplied in Project Settings
				Debug.Log( "it appears Unity did not use the productName when creating the VS project. We will check the DefaultPackageName folder to work around this bug" );
				pathToBuildDirectory = Path.Combine( pathToBuiltProject, "DefaultPackageName" );
				if( !Directory.Exists( pathToBuildDirectory ) )
				{
					// resort to brute force locate. Find out where the App.xaml file is located, that is the Xaml directory
					Debug.Log( "the DefaultPackageName folder was not used. Resorting to searching for the App.xaml file to locate the VS project files" );
					var appXamlFile = Directory.GetFiles( pathToBuiltProject, "App.xaml", SearchOption.AllDirectories ).FirstOrDefault();
					if( appXamlFile != null )
						pathToBuildDirectory = Path.GetDirectoryName( appXamlFile );

					if( !Directory.Exists( pathToBuildDirectory ) )
					{
						Debug.LogWarning( "the DefaultPackageName folder was not used. We have to abort processing the DLL hacks." );
						Debug.LogWarning( "you will need to manually copy any DLLs with the file extension '.hack' into your VS project. Note that you need to remove the '.hack' extension before copying them" );
						return;
					}
				}
			}

			var metroPluginDir = Path.Combine( Application.dataPath, "Plugins/" + pluginsSubfolder );

			var dllHacks = Directory.GetFiles( metroPluginDir, "*.dll.hack" ).Select( d => Path.GetFileName( d ) );

			// do stupid .hack trick for all dlls that originate in the Plugins/Metro|WP8 folder
			foreach( var hackedDll in dllHacks )
			{
				var dll = hackedDll.Replace( ".hack", string.Empty );
				var srcDll = Path.Combine( metroPluginDir, hackedDll );
				var destDll = Path.Combine( pathToBuildDirectory, dll );

				// overwrite any existing file
				if( File.Exists( destDll ) )
					File.Delete( destDll );

				File.Copy( srcDll, destDll );
				Debug.Log( "Unity DLL hack workaround. Copied " + hackedDll + " to VS project folder as " + hackedDll.Replace( ".hack", string.Empty ) );
			}
		}

		#endregion
	}
}
