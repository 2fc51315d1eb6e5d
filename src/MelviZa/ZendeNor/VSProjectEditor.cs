using System;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;
using UnityEditor;


namespace ZendeNor
{
	public class VSProjectEditor
	{
		string _pathToProjectFile;
		XmlDocument _xmlDoc;
		bool _xmlDocRequiresRewrite;
		

		public VSProjectEditor( string pathToProjectDirectory )
		{
			// the raw output folder path is not truly the project name. Try that first and
			// see if the csproj file is there.
			
			_pathToProjectFile = Path.Combine( pathToProjectDirectory, PlayerSettings.productName + "/" + PlayerSettings.productName + ".csproj" );
			if( !File.Exists( _pathToProjectFile ) )
			{
				// know bug: Unity strips spaces from the folder where the csproj file is but not the product name.
				// this is a workaround for that bug
				Debug.Log( "1st attempt to find csproj file failed due to it not existing at the path Unity provided (post build path + product name). Attempting to workaround the Unity bug by looking elsewhere for the file..." );

				var modifiedProductName = PlayerSettings.productName.Replace( " ", string.Empty );
				_pathToProjectFile = Path.Combine( pathToProjectDirectory, modifiedProductName + "/" + modifiedProductName + ".csproj" );
				if( !File.Exists( _pathToProjectFile ) )
				{
					Debug.Log( "2nd attempt to find csproj file failed. Resorting to brute force search..." );
					
					
					_pathToProjectFile = Directory.GetFiles( pathToProjectDirectory, "*.csproj", SearchOption.AllDirectories ).FirstOrDefault();
				}
			}

			// C++ projects wont have a csproj file! We don't need to edit anything in them so bail out if we dont have one
			if( !File.Exists( _pathToProjectFile ) )
			{
				Debug.LogWarning( "NOT attempting to modify csproj file due to it not existing. This could be due to a C++ project being used if this is a Windows Store app." );
				return;
			}
	
			_xmlDoc = new XmlDocument();
			_xmlDoc.LoadXml( File.ReadAllText( _pathToProjectFile ) );
		}


		public void processMetro()
		{
			if( _xmlDoc == null )
				return;
			
			// setup our filesystem paths
			var metroDir = Path.Combine( Application.dataPath, "Plugins/Metro" );
			if( !Directory.Exists( metroDir ) )
				return;
				
			// grab all Prime31 dlls
			var dlls = Directory.GetFiles( metroDir, "P31*.dll" ).Select( d => Path.GetFileName( d ) );
			
			foreach( var dll in dlls )
			{
				addDllToReferences( dll );

				if( dll == "P31MetroAds.dll" && isBuildingForWindows80() )
				{
					handleMetroAds();
				}
				else if( dll == "P31MetroAzure.dll" )
				{
					handleMetroAzure();
				}
			}

			if( _xmlDocRequiresRewrite )
			{
				Debug.Log( "csproj file requires modification. Saving now..." );
				_xmlDoc.Save( _pathToProjectFile );
			}
		}


		public void processWinPhone()
		{
			if( _xmlDoc == null )
				return;
			
			// setup our filesystem paths
			var winPhoneDir = Path.Combine( Application.dataPath, "Plugins/WP8" );
			if( !Directory.Exists( winPhoneDir ) )
				return;
			
			// grab all Prime31 dlls
			var hackedDlls = Directory.GetFiles( winPhoneDir, "*.dll.hack" ).Select( d => Path.GetFileName( d ) );
			var p31Dlls = Directory.GetFiles( winPhoneDir, "P31*.dll" ).Select( d => Path.GetFileName( d ) );

			var dlls = new System.Collections.Generic.List<string>( hackedDlls );
			dlls.AddRange( p31Dlls );
			
			foreach( var dll in dlls )
			{
				if( dll.Contains( "P31WinPhoneAds.dll" ) )
				{
					addWinPhoneDllReference( dll.Replace( ".dll.hack", string.Empty ) );
				}
				else if( dll.Contains( "Microsoft.Advertising.Mobile.UI.dll" ) )
				{
					addWinPhoneDllReference( dll.Replace( ".dll.hack", string.Empty ) );
				}
				else if( dll.Contains( "Microsoft.Advertising.Mobile.dll" ) )
				{
					addWinPhoneDllReference( dll.Replace( ".dll.hack", string.Empty ) );
				}
				else if( dll.Contains( "Microsoft.Advertising.Mobile.Common.dll" ) )
				{
					addWinPhoneDllReference( dll.Replace( ".dll.hack", string.Empty ) );
				}
			}

			if( _xmlDocRequiresRewrite )
			{
				Debug.Log( "csproj file requires modification. Saving now..." );
				_xmlDoc.Save( _pathToProjectFile );
			}
		}

		

		void addDllToReferences( string dll )
		{
			// for now do nothing! no plugins use WinRT dlls so we are good.
			// if we ever do have to edit the csproj we need to consider that each team will have
			// different hintPaths so we need to merge them.
		}


		static bool isBuildingForWindows80()
		{
			var type = Type.GetType( "UnityEditor.EditorUserBuildSettings, UnityEditor, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null" );
			if( type != null )
			{
				var buildSDKProp = type.GetProperty( "metroSDK" );
				if( buildSDKProp != null )
				{
					var val = buildSDKProp.GetValue( null, null );
					if( val != null )
						return val.ToString() == "SDK80";
				}
			}
			return true;
		}


		#region Windows Phone 8 Methods

		void addWinPhoneDllReference( string name )
		{
			// first, check if we have the reference already
			var nodes = _xmlDoc.GetElementsByTagName( "Reference" );
			foreach( XmlNode node in nodes )
			{
				if( node.Attributes["Include"].InnerText.Equals( name ) )
					return;
			}

			// add the dll
			_xmlDocRequiresRewrite = true;
			
			var parent = nodes[0].ParentNode;
			var el = _xmlDoc.CreateElement( "Reference", parent.NamespaceURI );
			el.SetAttribute( "Include", name );

			var hintPathEl = _xmlDoc.CreateElement( "HintPath", parent.NamespaceURI );
			hintPathEl.InnerText = name + ".dll";
			el.AppendChild( hintPathEl );

			parent.AppendChild( el );
		}
		
		#endregion
		

		#region Metro - General Methods

		void addSdkReference( string includePrefixMatcher, string include, string name )
		{
			var isNameAlreadyReferenced = false;
			var nodes = _xmlDoc.GetElementsByTagName( "SDKReference" );
			foreach( XmlNode node in nodes )
			{
				if( node.Attributes["Include"].InnerText.StartsWith( includePrefixMatcher ) )
					isNameAlreadyReferenced = true;
			}

			if( !isNameAlreadyReferenced )
			{
				_xmlDocRequiresRewrite = true;

				// grab the first itemgroup and tack our sdk reference in there
				XmlNode parentNode = null;
				if( nodes.Count == 0 )
				{
					Debug.Log( "could not find any SDKReference nodes...creating a new ItemGroup for them now." );
					var firstItemGroupNode = _xmlDoc.GetElementsByTagName( "ItemGroup" )[0];
					parentNode = _xmlDoc.CreateElement( "ItemGroup", firstItemGroupNode.NamespaceURI );
					firstItemGroupNode.ParentNode.AppendChild( parentNode );
				}
				else
				{
					parentNode = nodes[0].ParentNode;
				}

				var el = _xmlDoc.CreateElement( "SDKReference", parentNode.NamespaceURI );
				el.SetAttribute( "Include", include );

				var nameEl = _xmlDoc.CreateElement( "Name", parentNode.NamespaceURI );
				nameEl.InnerText = name;
			
				el.AppendChild( nameEl );
				parentNode.AppendChild( el );
			}
		}

		#endregion


		#region Metro - Feature Methods

		void handleMetroAds()
		{
			addSdkReference( "MSAdvertisingXaml", "MSAdvertisingXaml, Version=6.1", "Microsoft Advertising SDK for Windows 8 %28Xaml%29" );
		}

		void handleMetroAzure()
		{
			addSdkReference( "MobileServicesManagedClient", "MobileServicesManagedClient, Version=0.2.0.0", "Windows Azure Mobile Services Managed Client" );
		}

		#endregion
	}
}
