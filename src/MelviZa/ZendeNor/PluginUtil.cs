/*
 * Holds a shared plugin version collection and a preferences key name.
 */
using UnityEngine;
using UnityEditor;


namespace ZendeNor
{
	public static class PluginUtil
	{
		public static PluginVersionCollection pluginVersionCollection;

		const string kPluginPrefsKey = "P31PluginPrefs";
	}
}
