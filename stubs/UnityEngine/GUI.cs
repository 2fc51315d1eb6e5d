/*
 * Stands in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Instead of drawing,
 * each call writes one text line into ImGui.output; text fields, buttons and toggles get numbers
 * that the stand-in editor's commands use to type into and click them.
 */
using System.Text;

namespace UnityEngine
{
	public enum EventType
	{
		Repaint,
		KeyDown
	}


	public enum KeyCode
	{
		None,
		Return,
		KeypadEnter
	}


	public class Event
	{
		public EventType type;
		public KeyCode keyCode;

		public static Event current { get; internal set; } = new Event();
	}


	public class GUIStyleState
	{
		public Color textColor;
	}


	public class GUIStyle
	{
		public GUIStyleState normal = new GUIStyleState();
		public int fontSize;
		public float fixedHeight;

		internal GUIStyle()
		{
		}

		public GUIStyle( GUIStyle other )
		{
			fontSize = other.fontSize;
			fixedHeight = other.fixedHeight;
			normal.textColor = other.normal.textColor;
		}
	}


	public class GUILayoutOption
	{
	}


	/// <summary>
	/// The recorder behind the GUI stand-ins. One pass draws every open window in order, so the
	/// control numbers run on across windows; a pass may carry one click or one typed text.
	/// </summary>
	internal static class ImGui
	{
		internal static StringBuilder output = new StringBuilder();
		internal static int lastControl;
		internal static int clickControl = -1;
		internal static int typeControl = -1;
		internal static string typeText;
		internal static string focusedName;
		internal static string nextName;
		internal static int disabledDepth;
		/// <summary>Layout and disabled groups begun and not yet ended in the current window's OnGUI.</summary>
		internal static int openGroups;


		internal static void beginPass( Event e )
		{
			Event.current = e;
			output.Clear();
			lastControl = 0;
			nextName = null;
			disabledDepth = 0;
		}


		internal static void line( string text )
		{
			output.AppendLine( "    " + text );
		}


		static int control( string text )
		{
			var id = ++lastControl;
			if( id == typeControl )
				focusedName = nextName;
			nextName = null;
			output.AppendLine( string.Format( "[{0}] {1}{2}", id, text, disabledDepth > 0 ? " (disabled)" : string.Empty ) );
			return id;
		}


		internal static bool button( string text )
		{
			return control( "<" + text + ">" ) == clickControl && disabledDepth == 0;
		}


		internal static bool toggle( bool value, string text )
		{
			var id = control( ( value ? "[x] " : "[ ] " ) + text );
			return id == clickControl && disabledDepth == 0 ? !value : value;
		}


		internal static string textField( string label, string value, bool password )
		{
			if( lastControl + 1 == typeControl && disabledDepth == 0 )
				value = typeText;
			control( label.TrimEnd( ':' ) + ": " + ( password ? new string( '*', value.Length ) : value ) );
			return value;
		}
	}


	public static class GUI
	{
		public static void SetNextControlName( string name )
		{
			ImGui.nextName = name;
		}

		public static string GetNameOfFocusedControl()
		{
			return ImGui.focusedName ?? string.Empty;
		}

		public static void FocusControl( string name )
		{
			ImGui.focusedName = name;
		}
	}


	public static class GUILayout
	{
		public static void BeginHorizontal( GUIStyle style, params GUILayoutOption[] options ) { ImGui.openGroups++; }
		public static void EndHorizontal() { ImGui.openGroups--; }
		public static void FlexibleSpace() { }
		public static void Space( float pixels ) { }

		public static GUILayoutOption ExpandWidth( bool expand ) { return new GUILayoutOption(); }
		public static GUILayoutOption Width( float width ) { return new GUILayoutOption(); }

		public static bool Button( string text, params GUILayoutOption[] options )
		{
			return ImGui.button( text );
		}

		public static bool Toggle( bool value, string text, GUIStyle style )
		{
			return ImGui.toggle( value, text );
		}

		public static void Label( string text )
		{
			ImGui.line( text );
		}

		public static void Box( string text, GUIStyle style )
		{
			ImGui.line( "== " + text + " ==" );
		}
	}
}
