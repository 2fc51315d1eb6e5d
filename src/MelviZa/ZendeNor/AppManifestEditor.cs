/*
 * Adds capabilities and a toast flag to the Package.appxmanifest of a built Windows Store project,
 * based on which P31 DLLs are in the Assets Plugins/Metro folder. The constructor finds the
 * manifest and loads it into an XmlDocument. process then scans the DLL names, calls
 * handleMetroEssentials and addCapability, and saves the file. Both helpers do nothing when the
 * document was never loaded. Each sets a shared flag only when it actually changes the XML, so the
 * file is rewritten only if something was added.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEditor;
using UnityEngine;


namespace ZendeNor
{
	public class AppManifestEditor
	{
		string _pathToProjectFile;
		XmlDocument _xmlDoc;
		/// <summary>
		/// Set by addCapability or handleMetroEssentials only when they change the XML; process
		/// saves the file only when it is true.
		/// </summary>
		bool _xmlDocRequiresRewrite;
		/// <summary>
		/// Fixed at false, so logHighDetail messages are dropped unless this is changed.
		/// </summary>
		bool _detailedLogs = false;


		public AppManifestEditor( string pathToProjectDirectory )
		{
			logHighDetail( "AppManifestEditor started with path: " + pathToProjectDirectory );
			
			// The first guess is a subfolder named exactly after the product name, spaces
			// included.
			_pathToProjectFile = Path.Combine( pathToProjectDirectory, PlayerSettings.productName + "/Package.appxmanifest" );
			if( !File.Exists( _pathToProjectFile ) )
			{
				Debug.LogWarning( "could not find appxmanifest file at path: " + _pathToProjectFile );

				Debug.LogWarning( "attempting manual directory traversal to find the file..." );
				// FirstOrDefault yields null when nothing matches, and File.Exists returns false
				// for null, so the check below covers both a missing file and no match.
				_pathToProjectFile = Directory.GetFiles( pathToProjectDirectory, "Package.appxmanifest", SearchOption.AllDirectories ).FirstOrDefault();
				if( !File.Exists( _pathToProjectFile ) )
				{
					Debug.LogWarning( "aborting modification of the appxmanifest. File could not be found" );
					// Returning here leaves _xmlDoc null, which both helpers test for, so later
					// calls to process make no changes.
					return;
				}
			}

			_xmlDoc = new XmlDocument();
			_xmlDoc.LoadXml( File.ReadAllText( _pathToProjectFile ) );
		}


		void logHighDetail( string message )
		{
			if( _detailedLogs )
				Debug.Log( message );
		}


		public void process()
		{
			logHighDetail( "processing appxmanifest" );

			// setup our filesystem paths
			var metroDir = Path.Combine( Application.dataPath, "Plugins/Metro" );
			if( !Directory.Exists( metroDir ) )
			{
				Debug.LogWarning( "aborting appxmanifest modification because the Plugins/Metro folder could not be located at: " + metroDir );
				return;
			}

			// grab all Prime31 dlls
			var dlls = Directory.GetFiles( metroDir, "P31*.dll" ).Select( d => Path.GetFileName( d ) );
			// Any of these exact, case-sensitive file names means the app needs the internetClient
			// capability.
			var internetClientMetroPluginList = new[] { "P31MetroFlurry.dll", "P31MetroStore.dll", "P31MetroAds.dll", "P31MetroSocialNetworking.dll", "P31MetroLocalytics.dll" };
			var capabilitiesToAdd = new System.Collections.Generic.List<string>();

			foreach( var dll in dlls )
			{
				logHighDetail( "found dll: " + dll );

				// This is a substring check, so any P31 DLL whose name contains MetroEssentials
				// triggers the toast setup.
				if( dll.Contains( "MetroEssentials" ) )
				{
					handleMetroEssentials();
				}

				if( internetClientMetroPluginList.Contains( dll ) )
				{
					// This guard keeps internetClient in the list only once, even when several
					// listed DLLs are present.
					if( !capabilitiesToAdd.Contains( "internetClient" ) )
						capabilitiesToAdd.Add( "internetClient" );
				}
			}

			// see if we got any capabilities to add
			if( capabilitiesToAdd.Count > 0 )
			{
				foreach( var capability in capabilitiesToAdd )
				{
					addCapability( capability );
				}
			}

			if( _xmlDocRequiresRewrite )
			{
				Debug.Log( "appxmanifest file requires modification. Saving now..." );
				_xmlDoc.Save( _pathToProjectFile );
			}
		}


		void addCapability( string capabilityType )
		{
			logHighDetail( "preparing to add capability to appxmanifest: " + capabilityType );

			// bail out if the file couldnt be found
			if( _xmlDoc == null )
				return;

			// first, check if we have the capabilities node and create it if we dont
			var capabilityNode = _xmlDoc.GetElementsByTagName( "Capabilities" )[0];
			// Indexing an empty XmlNodeList returns null instead of throwing, which is what makes
			// this test work.
			if( capabilityNode == null )
			{
				var rootNode = _xmlDoc.GetElementsByTagName( "Package" )[0];
				// The element is created in the Package element's namespace so it does not get an
				// empty xmlns.
				capabilityNode = _xmlDoc.CreateElement( "Capabilities", rootNode.NamespaceURI );
				rootNode.AppendChild( capabilityNode );
			}

			// check if the required capability has been added yet
			var hasCapabilityAlready = false;
			// Compares the Name attribute of each child; the first match stops the scan, so
			// duplicates are never appended.
			foreach( XmlNode node in capabilityNode.ChildNodes )
			{
				if( node.Attributes["Name"].Value == capabilityType )
				{
					hasCapabilityAlready = true;
					break;
				}
			}

			if( !hasCapabilityAlready )
			{
				var el = _xmlDoc.CreateElement( "Capability", capabilityNode.NamespaceURI );
				el.SetAttribute( "Name", capabilityType );
				capabilityNode.AppendChild( el );

				_xmlDocRequiresRewrite = true;
				Debug.Log( "-- adding capability to appxmanifest: " + capabilityType );
			}
		}


		void handleMetroEssentials()
		{
			logHighDetail( "preparing to add ToastCapable to appxmanifest" );

			// bail out if the file couldnt be found
			if( _xmlDoc == null )
			{
				Debug.Log( "--- bailing out on adding ToastCapable to appxmanifest due to the file not being able to be found" );
				return;
			}

			// grab the VisualElements node and throw a node in there
			XmlNode visualElementsNode = null;
			var visualElementsNodes = _xmlDoc.GetElementsByTagName( "VisualElements" );
			// GetElementsByTagName matches the qualified name, so the plain tag is tried first and
			// the m2-prefixed one second.
			if( visualElementsNodes.Count == 0 )
			{
				logHighDetail( "could not find VisualElements node. Looking for alternate node" );
				visualElementsNodes = _xmlDoc.GetElementsByTagName( "m2:VisualElements" );

				// Windows 8 and Windows Phone 8 have different node names. Bail out if we couldnt find anything
				if( visualElementsNodes.Count == 0 )
				{
					logHighDetail( "could not find m2:VisualElements node. bailing out." );
					return;
				}
			}

			visualElementsNode = visualElementsNodes[0];
			// Only a missing attribute or the exact value false leads to a change; any other
			// value, including true, leaves the node as it is.
			if( visualElementsNode.Attributes["ToastCapable"] == null || visualElementsNode.Attributes["ToastCapable"].Value == "false" )
			{
				var node = _xmlDoc.CreateAttribute( "ToastCapable" );
				node.Value = "true";
				visualElementsNode.Attributes.Append( node );

				_xmlDocRequiresRewrite = true;
				Debug.Log( "-- adding ToastCapable to appxmanifest" );
			}
		}

	}
}
