/*
 * Test helpers: a fresh copy of the sample project per test, the stand-in editor run on it as a
 * user runs it (a command script on standard input), and one store stand-in for the whole run
 * that the settings PLUGIN_SERVICE_URL / PLUGIN_SERVICE_SECRET of each run point at.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using StoreStandIn;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace MelviZa.Tests
{
	static class StandIn
	{
		public const string menu = "run Tools/prime[31]/";
		public static readonly string root = findRoot();
		static readonly string _configuration = typeof( StandIn ).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;


		static string findRoot()
		{
			var dir = AppContext.BaseDirectory;
			while( !File.Exists( Path.Combine( dir, "MelviZa.sln" ) ) )
				dir = Path.GetDirectoryName( dir );
			return dir;
		}


		/// <summary>A copy of stubs/SampleProject in a new temp folder, without what builds leave there.</summary>
		public static string newProject( string name = "SampleProject" )
		{
			var source = Path.Combine( root, "stubs", "SampleProject" );
			var project = Path.Combine( Path.GetTempPath(), "MelviZa.Tests", Guid.NewGuid().ToString( "N" ), name );
			foreach( var file in Directory.GetFiles( source, "*", SearchOption.AllDirectories ) )
			{
				var relative = Path.GetRelativePath( source, file );
				if( relative.StartsWith( "Library" ) || relative.StartsWith( "Temp" ) || relative.Split( Path.DirectorySeparatorChar )[0].EndsWith( "Build" ) )
					continue;
				Directory.CreateDirectory( Path.GetDirectoryName( Path.Combine( project, relative ) ) );
				File.Copy( file, Path.Combine( project, relative ) );
			}
			return project;
		}


		/// <summary>Runs the stand-in editor on the project with the script's lines as its input; returns its output.</summary>
		public static string run( string project, string script, params string[] arguments )
		{
			var info = new ProcessStartInfo( "dotnet" ) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add( Path.Combine( root, "stubs", "UnityEditor", "bin", _configuration, "net10.0", "UnityEditor.dll" ) );
			info.ArgumentList.Add( "-projectPath" );
			info.ArgumentList.Add( project );
			foreach( var argument in arguments )
				info.ArgumentList.Add( argument );
			info.Environment["PLUGIN_SERVICE_URL"] = Store.serviceUrl ?? Store.server.baseUrl;
			info.Environment["PLUGIN_SERVICE_SECRET"] = Store.secret;
			info.Environment["HOME"] = Path.GetDirectoryName( project );

			using( var process = Process.Start( info ) )
			{
				var error = process.StandardError.ReadToEndAsync();
				process.StandardInput.Write( script.Replace( "; ", "\n" ) + "\nquit\n" );
				process.StandardInput.Close();
				var output = process.StandardOutput.ReadToEndAsync();
				Assert.True( process.WaitForExit( 120000 ), "the stand-in editor did not quit" );
				return output.Result + error.Result;
			}
		}


		public static string read( string project, string relativePath )
		{
			return File.ReadAllText( Path.Combine( project, relativePath ) );
		}
	}


	static class Store
	{
		public const string secret = "dGVzdHMtc2hhcmVkLXNlY3JldC0yNGJ5";
		public const string password = "secret123";
		static readonly StringWriter _log = new StringWriter();
		public static readonly StoreServer server = start( Path.Combine( StandIn.root, "stubs", "Store", "data" ) );
		/// <summary>When set, the editor runs talk to this address instead of the shared stand-in.</summary>
		public static string serviceUrl;


		/// <summary>Opens the link that the stand-in printed for the email's account.</summary>
		public static void verify( string email )
		{
			string log;
			lock( _log )
				log = _log.ToString();
			var link = Regex.Match( log, "Verification link for " + Regex.Escape( email ) + ": (\\S+)" ).Groups[1].Value;
			using( var client = new HttpClient() )
				client.GetStringAsync( link ).Wait();
		}


		/// <summary>An email address that no account has yet.</summary>
		public static string newEmail()
		{
			return Guid.NewGuid().ToString( "N" ) + "@example.com";
		}


		/// <summary>Creates a verified account through the Plugin Manager on the project; returns its email.</summary>
		public static string account( string project )
		{
			var email = newEmail();
			StandIn.run( project, "run 12; wait 2; type 1 " + email + "; type 2 " + password + "; click 4" );
			verify( email );
			return email;
		}


		/// <summary>The script that opens the Plugin Manager and logs in with Enter.</summary>
		public static string login( string email )
		{
			return "run 12; wait 2; type 1 " + email + "; type 2 " + password + "; enter; wait 2";
		}


		public static StoreServer start( string dataFolder )
		{
			if( !( Console.Out is StoreLog ) )
				Console.SetOut( new StoreLog() );

			var listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			var port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
			listener.Stop();

			var store = new StoreServer( port, secret, dataFolder );
			store.start();
			return store;
		}


		class StoreLog : StringWriter
		{
			public override void WriteLine( string value )
			{
				lock( _log )
					_log.WriteLine( value );
			}
		}
	}
}
