/*
 * Builds plugin entries from web service dictionaries. The constructor copies the fields and maps
 * the platform code to a display label. If any field is missing or fails to parse, the item is
 * marked invalid and gets fallback date and version values. fromList keeps only valid items and
 * orders them by platform label, and downloadFilename forms the expected package file name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;


namespace ZendeNor
{
	[System.Serializable]
	public class PluginItem : IComparable
	{
		// public
		public bool isInstalled = false;
		public string name;
		public string platform;
		public string link;
		public string itemNumber;
		public string currentVersionDateString;
		public double currentVersionDate;
		public string latestVersion;
		public bool isValidPluginItem = true;


		public PluginItem( Dictionary<string,object> dict )
		{
			try
			{
				name = dict["name"].ToString();
				link = dict["link"].ToString();
				itemNumber = dict["itemNumber"].ToString();
				currentVersionDateString = dict["dateString"].ToString();
				currentVersionDate = double.Parse( dict["dateDouble"].ToString() );
				latestVersion = dict["latestVersion"].ToString();

				// A platform code not listed here leaves platform null, and the item still counts
				// as valid.
				switch( dict["platform"].ToString() )
				{
					case "ios":
						platform = "iOS";
						break;
					case "android":
						platform = "Android";
						break;
					case "combos":
						platform = "(C)";
						break;
					case "winphone":
						platform = "WinPhone";
						break;
					case "win":
						platform = "Win";
						break;
					case "mac":
						platform = "Mac";
						break;
					case null:
						platform = "U";
						break;
				}
			}
			catch( System.Exception )
			{
				// Fields assigned before the failure keep their values; only the ones below are
				// reset.
				isValidPluginItem = false;
				currentVersionDateString = "2010-10-22";
				currentVersionDate = 1.4139576e+09;
				latestVersion = "";
			}
		}


		/// <summary>
		/// returns the filename that should exist in the Downloads/x path
		/// </summary>
		public string downloadFilename
		{
			get
			{
				// A latestVersion shorter than three characters, such as the empty fallback, is
				// replaced by the date string. For example, name My Plugin, platform iOS and
				// version 1.2 give MyPluginiOS_1.2.unitypackage.
				var version = latestVersion != null && latestVersion.Length >= 3 ? latestVersion : currentVersionDateString;

				return string.Format( "{0}{1}_{2}.unitypackage", name.Replace( " ", string.Empty ), platform, version );
			}
		}


		public static List<PluginItem> fromList( List<object> list )
		{
			// Turn the result from the webservice into a list of plugins
			var pluginList = new List<PluginItem>();
			// The foreach cast throws for any element that is not a Dictionary<string,object>, and
			// that cast happens outside the try.
			foreach( Dictionary<string,object> pluginDict in list )
			{
				try
				{
					var pluginItem = new PluginItem( pluginDict );

					if( pluginItem.isValidPluginItem )
						pluginList.Add( pluginItem );
				}
				catch( System.Exception e )
				{
					Debug.LogError( e );
				}
			}

			// OrderBy is stable, so items with the same platform label keep the service's order.
			// Ordering by name through CompareTo is not used here.
			pluginList = pluginList.OrderBy( i => i.platform ).ToList();

			return pluginList;
		}
		

		public override string ToString()
		{
			return string.Format( "[PluginItem] name: {0}, link: {1}, latestVersion: {2}", name, link, latestVersion );
		}


		public int CompareTo( object obj )
		{
			// Throws InvalidCastException when obj is not a PluginItem.
			return string.Compare( name, ((PluginItem)obj).name );
		}
	}
}
