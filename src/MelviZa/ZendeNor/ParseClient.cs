using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;


namespace ZendeNor
{
	public class ParseClient
	{
		static readonly string _baseUrl = ServiceSettings.url( "https://api.parse.com/" );
		static readonly string _sharedSecret = ServiceSettings.secret( "YOUR_SHARED_SECRET" );

		static string _applicationId;
		static string _apiKey;
		static string _sessionToken; // optional. used after a user is logged in
		static string _iv;

		static List<Action> _completedRequestQueue = new List<Action>();


		static string urlForRequest( string path )
		{
			return urlForRequest( path, null );
		}


		static string urlForRequest( string path, Dictionary<string,object> parameters )
		{
			// strip of leading slash if it exists since we need it on the baseUrl
			if( path.StartsWith( "/" ) )
				path = path.Substring( 1 );

			var builder = new StringBuilder( _baseUrl + path );

			if( parameters != null && parameters.Count > 0 )
			{
				var paramString = P31WebRequest.dictionaryToKeyValueString( parameters );
				if( path.Contains( "?" ) )
					builder.AppendFormat( "&{0}", paramString );
				else
					builder.AppendFormat( "?{0}", paramString );
			}

			return builder.ToString();
		}


		static void addHeadersToRequest( P31WebRequest request )
		{
			if( _applicationId != null && _apiKey != null )
			{
				request.addHeader( "X-Parse-Application-Id", _applicationId );
				request.addHeader( "X-Parse-REST-API-Key", _apiKey );
			}

			if( _sessionToken != null )
				request.addHeader( "X-Parse-Session-Token", _sessionToken );

			// attempting to write content over a GET request throws
			if( request.method == "POST" || request.method == "PUT" )
				request.webRequest.ContentType = "application/json";
		}


		static void queueResponseAction( Action action )
		{
			lock( _completedRequestQueue )
			{
				_completedRequestQueue.Add( action );
			}
		}


		public static void tick()
		{
			lock( _completedRequestQueue )
			{
				if( _completedRequestQueue.Count > 0 )
				{
					foreach( var action in _completedRequestQueue )
					{
						try
						{
							action();
						}
						catch( Exception e )
						{
							Debug.LogError( "Error running completion queue on main thread: " + e );
						}
					}
				}
				_completedRequestQueue.Clear();
			}
		}


		// gets the keys to use the API. This should be called first to get the keys and decrypt them
		public static void fetchConfig( Action<string> completionHandler )
		{
			if( _applicationId != null && _apiKey != null )
			{
				completionHandler( null );
				return;
			}

			var url = ServiceSettings.url( "https://prime31.com/api/accounts/loadConfig" );
			var request = new P31WebRequest( url );
			request.method = "GET";
			request.send( ( response, exception ) =>
				{
					string errorMessage = null;
					if( exception != null )
					{
						errorMessage = exception.Message;
					}
					else
					{
						var dict = JsonExtensions.dictionaryFromJson( response.responseText );
						// iv is the IV for the encryption. We need to keep it around for later
						_iv = dict["iv"].ToString();
						_applicationId = dict["appId"].ToString();
						_apiKey = Crypt.decryptTripleDES( dict["apiKey"].ToString(), _sharedSecret, _iv );

						if( dict.ContainsKey( "plugins" ) )
						{
							// these are returned opaquely via a json file so we have to deal with them manually
							var plugins = (List<object>)dict["plugins"];
							PluginUtil.pluginVersionCollection = new PluginVersionCollection( plugins );
						}
					}

					// main thread can query the return content so just save it and let tick run the action
					queueResponseAction( () => completionHandler( errorMessage ) );
				} );
		}


		public static void loginUser( string email, string password, Action<string, LoginResponse> completionHandler )
		{
			var parameters = new Dictionary<string,object>()
			{
				{ "username", email },
				{ "password", password }
			};
			var url = urlForRequest( "/1/login", parameters );

			var request = new P31WebRequest( url );
			request.method = "GET";
			addHeadersToRequest( request );

			request.send( ( response, exception ) =>
				{
					string errorMessage = null;
					LoginResponse loginResponse = null;
					if( exception != null )
					{
						// we wrap the WebException response in a P31WebResponse for easy processing
						response = new P31WebResponse( exception.Response as HttpWebResponse );

						var dict = JsonExtensions.dictionaryFromJson( response.responseText );
						if( dict != null && dict.ContainsKey( "error" ) )
							errorMessage = dict["error"].ToString();

						if( errorMessage == null )
							errorMessage = exception.Message;
					}
					else
					{
						loginResponse = LoginResponse.fromDictionary( JsonExtensions.dictionaryFromJson( response.responseText ) );

						// check for verified email and save the sessionToken for subsequent REST API calls
						if( loginResponse.emailVerified )
							_sessionToken = loginResponse.sessionToken;
					}

					// main thread can query the return content so just save it and let tick run the action
					queueResponseAction( () => completionHandler( errorMessage, loginResponse ) );
				} );
		}


		public static void createUser( string email, string password, Action<string> completionHandler )
		{
			var parameters = new Dictionary<string,object>()
			{
				{ "username", email },
				{ "password", password },
				{ "email", email },
				{ "isRootUser", true } // custom. only used on backend for login
			};

			var url = urlForRequest( "/1/users" );
			var request = new P31WebRequest( url );
			request.method = "POST";
			addHeadersToRequest( request );

			request.send( parameters, ( response, exception ) =>
				{
					string errorMessage = null;
					if( exception != null )
						errorMessage = "There was a problem creating the user account. Are you sure you haven't already created an account with this email address?";

					// main thread can query the return content so just save it and let tick run the action
					queueResponseAction( () => completionHandler( errorMessage ) );
				} );
		}


		public static void updateUser( string objectId, Dictionary<string,object> parameters, Action<string> completionHandler )
		{
			var url = urlForRequest( "/1/users/" + objectId );
			var request = new P31WebRequest( url );
			request.method = "PUT";
			addHeadersToRequest( request );

			request.send( parameters, ( response, exception ) =>
				{
					string errorMessage = null;
					if( exception != null )
						errorMessage = exception.Message;

					queueResponseAction( () => completionHandler( errorMessage ) );
				} );
		}


		public static void requestPasswordReset( string email, Action<bool> completionHandler )
		{
			var parameters = new Dictionary<string,object>()
			{
				{ "email", email }
			};

			var url = urlForRequest( "/1/requestPasswordReset" );
			var request = new P31WebRequest( url );
			request.method = "POST";
			addHeadersToRequest( request );

			request.send( parameters, ( response, exception ) =>
				{
					var result = exception == null;

					// main thread can query the return content so just save it and let tick run the action
					queueResponseAction( () => completionHandler( result ) );
				} );
		}


		public static void getPluginList( string objectId, Action<string, List<PluginItem>> completionHandler )
		{
			var url = ServiceSettings.url( "https://prime31.com/api/accounts/getPluginList" );

			var request = new P31WebRequest( url );
			request.method = "POST";
			request.encodePostAsJson = false;

			var parameters = new Dictionary<string,object>()
			{
				{ "objectId", Crypt.encryptTripleDES( objectId, _sharedSecret, _iv ) }
			};
			request.send( parameters, ( response, exception ) =>
			{
				string errorMessage = null;
				List<PluginItem> pluginList = null;

				if( exception != null )
				{
					errorMessage = exception.Message;
				}
				else
				{
					var listFromJson = JsonExtensions.listFromJson( response.responseText );
					if( listFromJson != null )
					{
						pluginList = PluginItem.fromList( listFromJson );
					}
					else
					{
						var dict = JsonExtensions.dictionaryFromJson( response.responseText );
						if( dict != null && dict.ContainsKey( "message" ) )
							errorMessage = dict["message"].ToString();
						else
							errorMessage = "An unknown error has occurred";

						// special handling
						if( errorMessage == "object not found for get" )
						{
							errorMessage = "It looks like your user information could not be loaded. This could be because you are using an old version of the evvotra tools. Update them now via the Tools -> evvotra menu and try again.";
						}
					}
				}

				// main thread can query the return content so just save it and let tick run the action
				queueResponseAction( () => completionHandler( errorMessage, pluginList ) );
			} );
		}

	}
}
