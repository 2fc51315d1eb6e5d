/*
 * Stands in for Unity: editor windows and the EditorGUI/EditorGUILayout controls that the plug-in
 * draws. Windows are kept open by the stand-in editor, which calls their OnGUI and
 * OnInspectorUpdate; the controls write into UnityEngine's text recorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityEditor
{
	public enum MessageType
	{
		None,
		Info
	}


	public class EditorWindow : ScriptableObject
	{
		internal static List<EditorWindow> open = new List<EditorWindow>();
		internal static bool repaintRequested;
		internal string title;

		public Vector2 minSize { get; set; }
		public Vector2 maxSize { get; set; }


		/// <summary>
		/// In this stub the utility and focus arguments are ignored; Unity shows a utility window
		/// when utility is true and gives the window focus when focus is true.
		/// </summary>
		public static EditorWindow GetWindow( Type t, bool utility, string title, bool focus )
		{
			var window = open.FirstOrDefault( w => w.GetType() == t );
			if( window != null )
				return window;

			window = (EditorWindow)Activator.CreateInstance( t, true );
			window.title = title;
			open.Add( window );
			window.call( "OnEnable" );
			return window;
		}


		public void Repaint()
		{
			repaintRequested = true;
		}


		internal void call( string method )
		{
			var m = GetType().GetMethod( method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
			if( m != null )
				m.Invoke( this, null );
		}
	}


	public class ScriptableWizard : EditorWindow
	{
	}


	public static class EditorStyles
	{
		public static GUIStyle toolbar = new GUIStyle();
		public static GUIStyle toolbarButton = new GUIStyle();
	}


	public static class EditorGUI
	{
		static Stack<bool> _groups = new Stack<bool>();

		public static void BeginDisabledGroup( bool disabled )
		{
			if( ImGui.disabledDepth == 0 )
				_groups.Clear();
			_groups.Push( disabled );
			ImGui.openGroups++;
			if( disabled )
				ImGui.disabledDepth++;
		}

		public static void EndDisabledGroup()
		{
			ImGui.openGroups--;
			if( _groups.Count > 0 && _groups.Pop() )
				ImGui.disabledDepth--;
		}
	}


	public static class EditorGUILayout
	{
		static string _label;

		public static void BeginVertical() { ImGui.openGroups++; }
		public static void EndVertical() { ImGui.openGroups--; }
		public static void BeginHorizontal() { ImGui.openGroups++; }
		public static void EndHorizontal() { ImGui.openGroups--; }
		/// <summary>
		/// This stub returns the given position unchanged, while Unity returns the position after
		/// the user has scrolled.
		/// </summary>
		public static Vector2 BeginScrollView( Vector2 scrollPosition, params GUILayoutOption[] options ) { ImGui.openGroups++; return scrollPosition; }
		public static void EndScrollView() { ImGui.openGroups--; }


		public static void LabelField( string label, params GUILayoutOption[] options )
		{
			_label = label;
			ImGui.line( label );
		}


		public static void HelpBox( string message, MessageType type, bool wide )
		{
			ImGui.line( "(" + type + ") " + message.Replace( "\r\n", " " ) );
		}


		public static string TextField( string text, params GUILayoutOption[] options )
		{
			return field( text, false );
		}


		public static string PasswordField( string password, params GUILayoutOption[] options )
		{
			return field( password, true );
		}


		static string field( string text, bool password )
		{
			var caption = _label ?? "text";
			_label = null;
			return ImGui.textField( caption, text ?? string.Empty, password );
		}
	}
}
