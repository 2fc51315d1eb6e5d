/*
 * Stands in for the Unity Editor: a console program that opens a project (-projectPath), selects a
 * build target (-buildTarget), loads the managed DLLs under the project's Assets, and either runs
 * -executeMethod Type.Method and exits, or reads commands from standard input: the Tools menu,
 * builds, and typing into / clicking the numbered controls of open windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using UnityEngine;

namespace UnityEditor
{
	public static class StandInEditor
	{
		const string HELP = @"Commands:
  menu                    list the menu items (numbered; enabled ones marked *)
  run N|PATH              run a menu item by number or path
  target NAME             select the build target (iOS, Android, MetroPlayer)
  build [TARGET] [PATH]   build the player (default: the selected target into TARGETBuild, Android.apk)
  type N TEXT             type TEXT into text field N of an open window
  click N                 click button or toggle N of an open window
  enter                   press Enter in the focused text field
  wait [SECONDS]          let open windows update until they repaint (default 5 s)
  draw                    draw the open windows again
  close                   close the open windows
  quit                    leave the editor";

		internal static string projectPath;
		static List<Assembly> _assemblies = new List<Assembly>();
		static Dictionary<string, string> _dllPaths = new Dictionary<string, string>();


		internal static string readLine()
		{
			var line = Console.ReadLine();
			if( line != null && Console.IsInputRedirected )
				Console.WriteLine( "< " + line );
			return line ?? string.Empty;
		}


		public static int Main( string[] args )
		{
			string executeMethod = null;
			projectPath = Directory.GetCurrentDirectory();
			for( var i = 0; i < args.Length - 1; i++ )
			{
				if( args[i] == "-projectPath" )
					projectPath = Path.GetFullPath( args[i + 1] );
				else if( args[i] == "-executeMethod" )
					executeMethod = args[i + 1];
				else if( args[i] == "-buildTarget" && !selectTarget( args[i + 1] ) )
					return 1;
			}

			if( !Directory.Exists( Path.Combine( projectPath, "Assets" ) ) )
			{
				Console.WriteLine( "Not a Unity project (no Assets folder): " + projectPath );
				return 1;
			}

			Directory.SetCurrentDirectory( projectPath );
			Application.dataPath = Path.Combine( projectPath, "Assets" ).Replace( '\\', '/' );
			Console.WriteLine( "Opened project " + projectPath + " (build target " + EditorUserBuildSettings.selectedBuildTargetGroup + ")" );
			loadAssemblies();

			// Unity keeps running after -executeMethod unless -quit is also given; this returns at
			// once, with 0, or with 1 when the method is missing or throws.
			if( executeMethod != null )
				return execute( executeMethod );

			Console.WriteLine( "Type 'help' for the commands." );
			string line;
			while( ( line = Console.ReadLine() ) != null )
			{
				if( Console.IsInputRedirected )
					Console.WriteLine( "> " + line );
				if( line.Trim() == "quit" )
					break;
				try
				{
					command( line.Trim() );
				}
				catch( Exception e )
				{
					Debug.LogError( ( e is TargetInvocationException ? e.InnerException : e ).ToString() );
				}
			}
			return 0;
		}


		static bool selectTarget( string name )
		{
			BuildTarget target;
			if( !Enum.TryParse( name, true, out target ) )
			{
				Console.WriteLine( "Unknown build target: " + name + " (iOS, Android, MetroPlayer)" );
				return false;
			}
			EditorUserBuildSettings.select( target );
			return true;
		}


		static void loadAssemblies()
		{
			foreach( var dll in Directory.GetFiles( Application.dataPath, "*.dll", SearchOption.AllDirectories ) )
			{
				try
				{
					_dllPaths[AssemblyName.GetAssemblyName( dll ).Name] = dll;
				}
				catch( BadImageFormatException )
				{
					// placeholders and native libraries are not loaded, as in Unity
				}
			}

			AssemblyLoadContext.Default.Resolving += ( context, name ) => _dllPaths.ContainsKey( name.Name ) ? context.LoadFromAssemblyPath( _dllPaths[name.Name] ) : null;
			foreach( var dll in _dllPaths.Values )
				_assemblies.Add( Assembly.LoadFrom( dll ) );
			Console.WriteLine( "Loaded " + string.Join( ", ", _dllPaths.Keys ) );
		}


		static IEnumerable<MethodInfo> methods
		{
			get
			{
				return _assemblies.SelectMany( a => a.GetTypes() ).SelectMany( t => t.GetMethods( BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) );
			}
		}


		internal static List<MethodInfo> methodsWith<T>() where T : Attribute
		{
			return methods.Where( m => m.GetCustomAttributes( typeof( T ), false ).Length > 0 ).ToList();
		}


		internal static object invoke( MethodInfo method, params object[] args )
		{
			try
			{
				return method.Invoke( null, args.Length == 0 ? null : args );
			}
			catch( TargetInvocationException e )
			{
				Debug.LogError( e.InnerException.ToString() );
				return null;
			}
		}


		static int execute( string typeAndMethod )
		{
			var dot = typeAndMethod.LastIndexOf( '.' );
			var type = _assemblies.Select( a => a.GetType( typeAndMethod.Substring( 0, Math.Max( dot, 0 ) ) ) ).FirstOrDefault( t => t != null );
			var method = type == null ? null : type.GetMethod( typeAndMethod.Substring( dot + 1 ), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic );
			if( method == null )
			{
				Console.WriteLine( "executeMethod: no static method " + typeAndMethod );
				return 1;
			}
			try
			{
				method.Invoke( null, null );
				return 0;
			}
			catch( TargetInvocationException e )
			{
				Debug.LogError( e.InnerException.ToString() );
				return 1;
			}
		}


		/// <summary>
		/// The Tools menu: every item method, in priority order, with its validate method.
		/// </summary>
		static List<Tuple<MenuItem, MethodInfo, MethodInfo>> menu()
		{
			var all = methods.SelectMany( m => m.GetCustomAttributes<MenuItem>( false ).Select( a => Tuple.Create( a, m ) ) ).ToList();
			return all.Where( i => !i.Item1.validate ).OrderBy( i => i.Item1.priority )
				.Select( i => Tuple.Create( i.Item1, i.Item2, all.Where( v => v.Item1.validate && v.Item1.menuItem == i.Item1.menuItem ).Select( v => v.Item2 ).FirstOrDefault() ) ).ToList();
		}


		static void command( string line )
		{
			var parts = line.Split( new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries );
			var name = parts.Length > 0 ? parts[0] : string.Empty;
			var arg = parts.Length > 1 ? line.Substring( line.IndexOf( ' ' ) + 1 ).Trim() : string.Empty;
			int number;
			int.TryParse( parts.Length > 1 ? parts[1] : string.Empty, out number );

			switch( name )
			{
				case "":
					return;
				case "menu":
					var items = menu();
					for( var i = 0; i < items.Count; i++ )
						Console.WriteLine( string.Format( "{0,3} {1} {2}", i + 1, isEnabled( items[i] ) ? "*" : " ", items[i].Item1.menuItem ) );
					return;
				case "run":
					var all = menu();
					var item = number > 0 && number <= all.Count ? all[number - 1] : all.FirstOrDefault( i => i.Item1.menuItem == arg );
					if( item == null )
						Console.WriteLine( "No such menu item: " + arg );
					else if( !isEnabled( item ) )
						Console.WriteLine( "The menu item is disabled: " + item.Item1.menuItem );
					else
						invoke( item.Item2 );
					update( 2 );
					break;
				case "target":
					selectTarget( arg );
					Console.WriteLine( "Build target: " + EditorUserBuildSettings.selectedBuildTargetGroup );
					return;
				case "build":
					build( parts.Skip( 1 ).ToArray() );
					return;
				case "type":
					ImGui.typeControl = number;
					ImGui.typeText = parts.Length > 2 ? parts[2] : string.Empty;
					draw( new Event(), false );
					break;
				case "click":
					ImGui.clickControl = number;
					draw( new Event(), false );
					update( 2 );
					break;
				case "enter":
					draw( new Event { type = EventType.KeyDown, keyCode = KeyCode.Return }, false );
					update( 2 );
					break;
				case "wait":
					update( number > 0 ? number : 5 );
					break;
				case "draw":
					break;
				case "close":
					EditorWindow.open.Clear();
					return;
				default:
					Console.WriteLine( HELP );
					return;
			}
			draw( new Event(), true );
		}


		static bool isEnabled( Tuple<MenuItem, MethodInfo, MethodInfo> item )
		{
			return item.Item3 == null || (bool)invoke( item.Item3 );
		}


		static void build( string[] args )
		{
			var target = BuildTarget.iOS;
			var hasTarget = args.Length > 0 && Enum.TryParse( args[0], true, out target );
			if( !hasTarget )
			{
				var group = EditorUserBuildSettings.selectedBuildTargetGroup;
				target = group == BuildTargetGroup.Android ? BuildTarget.Android : group == BuildTargetGroup.Metro ? BuildTarget.MetroPlayer : BuildTarget.iOS;
			}
			var location = args.Skip( hasTarget ? 1 : 0 ).FirstOrDefault() ?? Path.Combine( projectPath, target.ToString() + ( target == BuildTarget.Android ? ".apk" : "Build" ) );
			BuildPipeline.BuildPlayer( new[] { "Assets/Scene0.unity" }, location, target, BuildOptions.None );
		}


		/// <summary>
		/// One pass over every open window's OnGUI; a click or typed text set before it is used
		/// once. Only a display pass is printed.
		/// </summary>
		static void draw( Event e, bool print )
		{
			// Each command gives one pass with one event, where Unity calls OnGUI several times
			// per frame and sends a Layout event ahead of each other event.
			ImGui.beginPass( e );
			foreach( var window in EditorWindow.open.ToList() )
			{
				ImGui.output.AppendLine( "--- window: " + window.title + " ---" );
				ImGui.openGroups = 0;
				window.call( "OnGUI" );
				// Unity reports a pass that leaves a Begin call without its End
				if( ImGui.openGroups != 0 )
					Debug.LogError( "GUI Error: Invalid GUILayout state in " + window.title + " view. Every layout Begin call needs its End call." );
			}
			ImGui.clickControl = -1;
			ImGui.typeControl = -1;
			if( print && EditorWindow.open.Count > 0 )
				Console.Write( ImGui.output.ToString() );
			Event.current = new Event();
		}


		/// <summary>
		/// Calls OnInspectorUpdate about ten times a second until a window asks for a repaint and
		/// things have settled for half a second, or the time runs out.
		/// </summary>
		static void update( int seconds )
		{
			// Windows get OnInspectorUpdate only inside this wait, after the run, click, enter and
			// wait commands, so nothing updates between commands; Unity keeps calling it for as
			// long as a window is open.
			if( EditorWindow.open.Count == 0 )
				return;
			EditorWindow.repaintRequested = false;
			var end = DateTime.Now.AddSeconds( seconds );
			DateTime? settled = null;
			while( DateTime.Now < end && ( settled == null || DateTime.Now < settled ) )
			{
				foreach( var window in EditorWindow.open.ToList() )
					window.call( "OnInspectorUpdate" );
				if( EditorWindow.repaintRequested )
				{
					EditorWindow.repaintRequested = false;
					settled = DateTime.Now.AddMilliseconds( 500 );
				}
				Thread.Sleep( 100 );
			}
		}


		/// <summary>
		/// Copies the stand-in player output kept beside this program into the build location,
		/// unless it is there already. The Windows Store project's folder and csproj take the
		/// product's name without its spaces; the Android player is an empty .apk.
		/// </summary>
		internal static void copyPlayer( BuildTarget target, string location )
		{
			if( target == BuildTarget.Android )
			{
				Directory.CreateDirectory( Path.GetDirectoryName( location ) );
				File.WriteAllBytes( location, new byte[0] );
				return;
			}
			if( Directory.Exists( location ) )
				return;

			var source = Path.Combine( AppContext.BaseDirectory, "Players", target.ToString() );
			foreach( var file in Directory.GetFiles( source, "*", SearchOption.AllDirectories ) )
			{
				var relative = Path.GetRelativePath( source, file ).Replace( "Product", PlayerSettings.productName.Replace( " ", string.Empty ) );
				Directory.CreateDirectory( Path.GetDirectoryName( Path.Combine( location, relative ) ) );
				File.Copy( file, Path.Combine( location, relative ) );
			}
		}
	}
}
