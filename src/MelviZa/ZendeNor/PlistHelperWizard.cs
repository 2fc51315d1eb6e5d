/*
 * Edits the plug-in's plistAdditions.plist, whose entries the Xcode post-processors merge into the
 * built Info.plist: lists them, adds a key with a string value, removes entries and saves the file
 * (creating it when missing). Values of other kinds are shown and kept.
 */
using System.IO;
using System.Linq;
using UE.iOS.Xcode;
using UnityEditor;
using UnityEngine;


namespace ZendeNor
{
	public class PlistHelperWizard : ScriptableWizard
	{
		private PlistDocument _plist;
		private string _newKey = string.Empty;
		private string _newValue = string.Empty;


		private static string plistPath { get { return Path.Combine( Application.dataPath, "Editor/Prime31/plistAdditions.plist" ); } }


		public static void CreateWizard()
		{
			// GetWindow reuses an open window of this type, so a second call focuses it instead of
			// opening another.
			EditorWindow.GetWindow( typeof( PlistHelperWizard ), false, "Info.plist additions", true );
		}


		void OnEnable()
		{
			// The file is reloaded each time the window is enabled, so unsaved edits are dropped
			// then; a missing file leaves an empty dictionary.
			_plist = new PlistDocument();
			if( File.Exists( plistPath ) )
				_plist.ReadFromFile( plistPath );
		}


		void OnGUI()
		{
			EditorGUILayout.HelpBox( "These entries are added to the Info.plist of every iOS build. File: " + plistPath, MessageType.Info, true );

			// ToList copies the entries because a Remove click changes the dictionary during the
			// loop.
			foreach( var entry in _plist.root.values.ToList() )
			{
				EditorGUILayout.BeginHorizontal();
				// A line such as "MyKey = hello (String)"; values kept as read show as Other.
				EditorGUILayout.LabelField( string.Format( "{0} = {1} ({2})", entry.Key, entry.Value, entry.Value.GetType().Name.Replace( "PlistElement", string.Empty ) ) );
				if( GUILayout.Button( "Remove " + entry.Key, GUILayout.Width( 90 ) ) )
					_plist.root.values.Remove( entry.Key );
				EditorGUILayout.EndHorizontal();
			}

			GUILayout.Space( 10 );
			EditorGUILayout.LabelField( "Key:" );
			_newKey = EditorGUILayout.TextField( _newKey );
			EditorGUILayout.LabelField( "String value:" );
			_newValue = EditorGUILayout.TextField( _newValue );

			if( GUILayout.Button( "Add" ) )
			{
				if( _newKey.Trim().Length == 0 )
				{
					EditorUtility.DisplayDialog( "Error", "You must enter a key", "Close" );
					// Returning ends this GUI pass early, so the Save button is not drawn until
					// the next one.
					return;
				}

				// The key is trimmed but the value is not, and an existing key gets the new string
				// in place of its old value.
				_plist.root[_newKey.Trim()] = new PlistElementString( _newValue );
				_newKey = _newValue = string.Empty;
			}

			if( GUILayout.Button( "Save" ) )
			{
				Directory.CreateDirectory( Path.GetDirectoryName( plistPath ) );
				_plist.WriteToFile( plistPath );
				Debug.Log( "saved " + plistPath );
			}
		}
	}
}
