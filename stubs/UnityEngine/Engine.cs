/*
 * Stands in for Unity: the UnityEngine types that the plug-in calls (Debug, Application, Object,
 * MonoBehaviour, ScriptableObject, Vector2, Color, SerializeField). Logs go to standard output.
 */
using System;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor,
		WindowsEditor,
		LinuxEditor
	}


	public static class Debug
	{
		static readonly object _lock = new object();

		static void write( string level, object message )
		{
			lock( _lock )
				Console.WriteLine( "[" + level + "] " + message );
		}

		public static void Log( object message ) { write( "Log", message ); }
		public static void LogWarning( object message ) { write( "Warning", message ); }
		public static void LogError( object message ) { write( "Error", message ); }
	}


	public static class Application
	{
		public static string dataPath { get; internal set; }

		/// <summary>
		/// This stub returns a fixed string, while Unity returns the version of the running editor.
		/// </summary>
		public static string unityVersion { get { return "5.6.7f1"; } }

		public static RuntimePlatform platform
		{
			get
			{
				if( OperatingSystem.IsWindows() )
					return RuntimePlatform.WindowsEditor;
				return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXEditor : RuntimePlatform.LinuxEditor;
			}
		}

		/// <summary>
		/// This stub only prints the address, while Unity opens it in the default browser.
		/// </summary>
		public static void OpenURL( string url )
		{
			Console.WriteLine( "OpenURL: " + url );
		}
	}


	public class Object
	{
		public string name;

		public override string ToString()
		{
			return name;
		}
	}


	public class MonoBehaviour : Object
	{
	}


	public class ScriptableObject : Object
	{
	}


	[AttributeUsage( AttributeTargets.Field )]
	public class SerializeField : Attribute
	{
	}


	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2( float x, float y )
		{
			this.x = x;
			this.y = y;
		}
	}


	public struct Color
	{
		public float r, g, b, a;

		public static Color white { get { return new Color { r = 1, g = 1, b = 1, a = 1 }; } }
	}
}
