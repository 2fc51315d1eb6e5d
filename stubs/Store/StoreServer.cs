/*
 * Stands in for the plug-in's account service and download site: a small HTTP server on 127.0.0.1
 * that answers loadConfig (api key encrypted with the shared secret), login, account creation
 * (verified through a printed link), user update, password reset, the purchased-plugin list,
 * menuItemVersion.txt and package downloads built from the data folder. It is a store that sells
 * nothing here: every account's purchased list is empty; only test code records purchases.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace StoreStandIn
{
	public class StoreServer : IDisposable
	{
		class Account
		{
			public string objectId, email, username, salt, hash, verifyToken, sessionToken;
			public bool verified, isRootUser;
			public List<string> purchases = new List<string>();
			public Dictionary<string, object> fields = new Dictionary<string, object>();
		}

		readonly HttpListener _listener = new HttpListener();
		readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
		readonly string _secret;
		readonly string _dataFolder;
		readonly string _appId = "standin-app";
		readonly string _apiKey = Convert.ToBase64String( RandomNumberGenerator.GetBytes( 18 ) );
		readonly string _iv = Convert.ToBase64String( RandomNumberGenerator.GetBytes( 8 ) );

		public readonly string baseUrl;


		public StoreServer( int port, string secret, string dataFolder )
		{
			_secret = secret;
			_dataFolder = dataFolder;
			baseUrl = "http://127.0.0.1:" + port;
			_listener.Prefixes.Add( baseUrl + "/" );
		}


		public static int Main( string[] args )
		{
			var port = 5031;
			var data = Path.Combine( AppContext.BaseDirectory, "data" );
			for( var i = 0; i < args.Length - 1; i++ )
			{
				if( args[i] == "--port" )
					port = int.Parse( args[i + 1] );
				else if( args[i] == "--data" )
					data = args[i + 1];
			}

			var secret = Environment.GetEnvironmentVariable( "PLUGIN_SERVICE_SECRET" );
			if( string.IsNullOrEmpty( secret ) )
			{
				secret = Convert.ToBase64String( RandomNumberGenerator.GetBytes( 24 ) );
				Console.WriteLine( "PLUGIN_SERVICE_SECRET is not set; this run uses: export PLUGIN_SERVICE_SECRET='" + secret + "'" );
			}

			using( var server = new StoreServer( port, secret, data ) )
			{
				server.start();
				Console.WriteLine( "Store stand-in listening on " + server.baseUrl + " (export PLUGIN_SERVICE_URL=" + server.baseUrl + "); Enter stops it." );
				Console.ReadLine();
			}
			return 0;
		}


		public void start()
		{
			_listener.Start();
			Task.Run( async () =>
			{
				while( _listener.IsListening )
				{
					HttpListenerContext context;
					try
					{
						context = await _listener.GetContextAsync();
					}
					catch( Exception )
					{
						return;
					}
					lock( _accounts )
						handle( context );
				}
			} );
		}


		public void Dispose()
		{
			_listener.Close();
		}


		/// <summary>
		/// Test code only: records that the account with this email bought the plugin.
		/// </summary>
		internal void recordPurchase( string email, string itemNumber )
		{
			lock( _accounts )
				_accounts.Values.First( a => a.email == email ).purchases.Add( itemNumber );
		}


		void handle( HttpListenerContext context )
		{
			var request = context.Request;
			var path = request.Url.AbsolutePath;
			string body;
			using( var reader = new StreamReader( request.InputStream ) )
				body = reader.ReadToEnd();

			try
			{
				if( path == "/api/accounts/loadConfig" )
					json( context, 200, new Dictionary<string, object> { { "iv", _iv }, { "appId", _appId }, { "apiKey", encrypt( _apiKey ) }, { "plugins", catalog().Select( p => new Dictionary<string, object> { { "itemNumber", p["itemNumber"] }, { "version", p["latestVersion"] } } ).ToList() } } );
				else if( path == "/api/accounts/getPluginList" && request.HttpMethod == "POST" )
					pluginList( context, body );
				else if( path == "/menuItemVersion.txt" )
					send( context, 200, "text/plain", File.ReadAllBytes( Path.Combine( _dataFolder, "menuItemVersion.txt" ) ) );
				else if( path == "/unity/pluginDownload.php" )
					download( context, request.QueryString["id"] ?? string.Empty );
				else if( path == "/verify" )
					verify( context, request.QueryString["token"] );
				else if( !path.StartsWith( "/1/" ) )
					error( context, 404, 0, "not found" );
				else if( request.Headers["X-Parse-Application-Id"] != _appId || request.Headers["X-Parse-REST-API-Key"] != _apiKey )
					error( context, 401, 0, "unauthorized" );
				else if( path == "/1/login" && request.HttpMethod == "GET" )
					login( context, request.QueryString["username"], request.QueryString["password"] );
				else if( path == "/1/users" && request.HttpMethod == "POST" )
					createUser( context, parse( body ) );
				else if( path.StartsWith( "/1/users/" ) && request.HttpMethod == "PUT" )
					updateUser( context, path.Substring( "/1/users/".Length ), request.Headers["X-Parse-Session-Token"], parse( body ) );
				else if( path == "/1/requestPasswordReset" && request.HttpMethod == "POST" )
					resetPassword( context, parse( body ) );
				else
					error( context, 404, 0, "not found" );
			}
			catch( Exception e )
			{
				error( context, 400, 107, "invalid request: " + e.Message );
			}
		}


		void login( HttpListenerContext context, string username, string password )
		{
			var account = _accounts.Values.FirstOrDefault( a => a.username == username );
			if( account == null || password == null || hash( password, account.salt ) != account.hash )
			{
				error( context, 404, 101, "invalid login parameters" );
				return;
			}

			account.sessionToken = token();
			json( context, 200, new Dictionary<string, object> { { "objectId", account.objectId }, { "username", account.username }, { "email", account.email }, { "emailVerified", account.verified }, { "isRootUser", account.isRootUser }, { "sessionToken", account.sessionToken } } );
		}


		void createUser( HttpListenerContext context, Dictionary<string, JsonElement> fields )
		{
			var username = text( fields, "username" );
			var password = text( fields, "password" );
			if( string.IsNullOrEmpty( username ) || string.IsNullOrEmpty( password ) )
			{
				error( context, 400, 200, "username and password are required" );
				return;
			}
			if( _accounts.Values.Any( a => a.username == username || a.email == text( fields, "email" ) ) )
			{
				error( context, 400, 202, "the account " + username + " already exists" );
				return;
			}

			var account = new Account { objectId = token().Substring( 0, 10 ), username = username, email = text( fields, "email" ) ?? username, salt = token(), verifyToken = token() };
			account.hash = hash( password, account.salt );
			account.isRootUser = fields.ContainsKey( "isRootUser" ) && fields["isRootUser"].ValueKind == JsonValueKind.True;
			_accounts[account.objectId] = account;
			Console.WriteLine( "Verification link for " + account.email + ": " + baseUrl + "/verify?token=" + account.verifyToken );
			// The reply holds only objectId and createdAt, while sign-up in the Parse REST API,
			// whose X-Parse headers this follows, also returns a sessionToken; here a token exists
			// only after login.
			json( context, 201, new Dictionary<string, object> { { "objectId", account.objectId }, { "createdAt", DateTime.UtcNow.ToString( "o" ) } } );
		}


		void verify( HttpListenerContext context, string verifyToken )
		{
			var account = _accounts.Values.FirstOrDefault( a => verifyToken != null && a.verifyToken == verifyToken );
			if( account != null )
				account.verified = true;
			send( context, account == null ? 404 : 200, "text/plain", Encoding.UTF8.GetBytes( account == null ? "Unknown verification link" : "Email address verified: " + account.email ) );
		}


		void updateUser( HttpListenerContext context, string objectId, string sessionToken, Dictionary<string, JsonElement> fields )
		{
			Account account;
			if( !_accounts.TryGetValue( objectId, out account ) )
			{
				error( context, 404, 101, "object not found for update" );
				return;
			}
			if( sessionToken == null || sessionToken != account.sessionToken )
			{
				error( context, 401, 209, "invalid session token" );
				return;
			}

			foreach( var field in fields )
			{
				if( field.Key == "password" )
					account.hash = hash( field.Value.GetString(), account.salt );
				else if( field.Key == "email" )
					account.email = field.Value.GetString();
				else if( field.Key == "username" )
					account.username = field.Value.GetString();
				else
					account.fields[field.Key] = field.Value.Clone();
			}
			json( context, 200, new Dictionary<string, object> { { "updatedAt", DateTime.UtcNow.ToString( "o" ) } } );
		}


		void resetPassword( HttpListenerContext context, Dictionary<string, JsonElement> fields )
		{
			var email = text( fields, "email" );
			if( !_accounts.Values.Any( a => a.email == email ) )
			{
				error( context, 400, 205, "no user found with email " + email );
				return;
			}
			Console.WriteLine( "Password reset requested for " + email );
			// Only logs the request and replies with an empty object, whereas the Parse REST API's
			// requestPasswordReset emails the user a reset link.
			json( context, 200, new Dictionary<string, object>() );
		}


		void pluginList( HttpListenerContext context, string body )
		{
			var form = body.Split( '&' ).Where( p => p.Contains( '=' ) ).ToDictionary( p => WebUtility.UrlDecode( p.Split( '=' )[0] ), p => WebUtility.UrlDecode( p.Substring( p.IndexOf( '=' ) + 1 ) ) );
			Account account = null;
			try
			{
				string objectId;
				if( form.TryGetValue( "objectId", out objectId ) )
					_accounts.TryGetValue( decrypt( objectId ), out account );
			}
			catch( Exception )
			{
				// text that the shared secret does not decrypt names no account
			}

			if( account == null )
			{
				json( context, 200, new Dictionary<string, object> { { "code", 101 }, { "message", "object not found for get" } } );
				return;
			}

			var list = catalog().Where( p => account.purchases.Contains( p["itemNumber"].ToString() ) ).Select( p =>
			{
				var item = p.ToDictionary( e => e.Key, e => e.Value );
				item["link"] = baseUrl + "/unity/pluginDownload.php?id=" + p["package"];
				return item;
			} ).ToList();
			json( context, 200, list );
		}


		/// <summary>
		/// Packs the folder data/packages/ID as a .unitypackage: a gzipped tar with a pathname and
		/// an asset entry per file, under a guid made from the file's path.
		/// </summary>
		void download( HttpListenerContext context, string id )
		{
			var folder = Path.Combine( _dataFolder, "packages", id );
			if( id.Contains( ".." ) || id.Contains( '/' ) || !Directory.Exists( folder ) )
			{
				send( context, 404, "text/plain", Encoding.UTF8.GetBytes( "no such package" ) );
				return;
			}

			var output = new MemoryStream();
			using( var gzip = new GZipStream( output, CompressionLevel.Optimal, true ) )
			using( var writer = new TarWriter( gzip ) )
			{
				foreach( var file in Directory.GetFiles( folder, "*", SearchOption.AllDirectories ) )
				{
					var assetPath = Path.GetRelativePath( folder, file ).Replace( '\\', '/' );
					var guid = Convert.ToHexString( MD5.HashData( Encoding.UTF8.GetBytes( assetPath ) ) ).ToLowerInvariant();
					writer.WriteEntry( new UstarTarEntry( TarEntryType.RegularFile, guid + "/pathname" ) { DataStream = new MemoryStream( Encoding.UTF8.GetBytes( assetPath ) ) } );
					writer.WriteEntry( new UstarTarEntry( TarEntryType.RegularFile, guid + "/asset" ) { DataStream = new MemoryStream( File.ReadAllBytes( file ) ) } );
				}
			}
			send( context, 200, "application/octet-stream", output.ToArray() );
		}


		List<Dictionary<string, object>> catalog()
		{
			return JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>( File.ReadAllText( Path.Combine( _dataFolder, "plugins.json" ) ) )
				.Select( p => p.ToDictionary( e => e.Key, e => e.Value.ValueKind == JsonValueKind.Number ? (object)e.Value.GetDouble() : e.Value.GetString() ) ).ToList();
		}


		#region helpers

		static Dictionary<string, JsonElement> parse( string body )
		{
			return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>( body );
		}


		static string text( Dictionary<string, JsonElement> fields, string key )
		{
			JsonElement value;
			return fields.TryGetValue( key, out value ) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
		}


		static string token()
		{
			return Convert.ToHexString( RandomNumberGenerator.GetBytes( 16 ) ).ToLowerInvariant();
		}


		static string hash( string password, string salt )
		{
			return Convert.ToBase64String( Rfc2898DeriveBytes.Pbkdf2( password, Encoding.UTF8.GetBytes( salt ), 10000, HashAlgorithmName.SHA256, 32 ) );
		}


		TripleDES cipher()
		{
			var tdes = TripleDES.Create();
			tdes.Key = Convert.FromBase64String( _secret );
			tdes.IV = Convert.FromBase64String( _iv );
			return tdes;
		}


		string encrypt( string value )
		{
			var bytes = Encoding.ASCII.GetBytes( value );
			using( var tdes = cipher() )
				return Convert.ToBase64String( tdes.CreateEncryptor().TransformFinalBlock( bytes, 0, bytes.Length ) );
		}


		string decrypt( string value )
		{
			var bytes = Convert.FromBase64String( value );
			using( var tdes = cipher() )
				return Encoding.UTF8.GetString( tdes.CreateDecryptor().TransformFinalBlock( bytes, 0, bytes.Length ) );
		}


		static void error( HttpListenerContext context, int status, int code, string message )
		{
			json( context, status, new Dictionary<string, object> { { "code", code }, { "error", message } } );
		}


		static void json( HttpListenerContext context, int status, object value )
		{
			send( context, status, "application/json", Encoding.UTF8.GetBytes( JsonSerializer.Serialize( value ) ) );
		}


		static void send( HttpListenerContext context, int status, string contentType, byte[] data )
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = data.Length;
			context.Response.OutputStream.Write( data, 0, data.Length );
			context.Response.Close();
		}

		#endregion
	}
}
