/*
 * Maps item numbers to version strings from a web service list. Lookups of an absent number return
 * an empty string.
 */
using System.Collections.Generic;
using UnityEngine;


namespace ZendeNor
{
	public class PluginVersionCollection
	{
		private Dictionary<string,string> _pluginData;


		public PluginVersionCollection( List<object> pluginData )
		{
			_pluginData = new Dictionary<string,string>();
			foreach( object obj in pluginData )
			{
				var dict = obj as Dictionary<string,object>;
				var itemNumber = dict["itemNumber"].ToString();
				var version = dict["version"].ToString();
				// A repeated itemNumber makes Add throw, and an element that is not a dictionary
				// fails when it is indexed as null.
				_pluginData.Add( itemNumber, version );
			}
		}


		public string versionForItemNumber( string itemNumber )
		{
			if( _pluginData.ContainsKey( itemNumber ) )
				return _pluginData[itemNumber];
			return string.Empty;
		}
	}
}
