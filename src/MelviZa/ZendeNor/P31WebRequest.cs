/*
 * Wraps an HttpWebRequest whose method, timeout and headers callers set before calling send. send
 * runs on a thread-pool thread and writes a body only for POST or PUT with non-empty fields,
 * encoding it as JSON or as form data. It then hands the caller either a P31WebResponse or a
 * WebException. The handler runs on that pool thread, not on Unity's main thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;


namespace ZendeNor
{
	public class P31WebRequest
	{
		private HttpWebRequest _webRequest;

		/// <summary>
		/// True sends fields as UTF-8 JSON through toJson; false uses the form encoding from
		/// dictionaryToPostData.
		/// </summary>
		public bool encodePostAsJson = true;

		public HttpWebRequest webRequest
		{
			get { return _webRequest; }
		}


		public string method
		{
			get { return _webRequest.Method; }
			// Uppercasing lets send compare against "GET", "POST" and so on; for example, "post"
			// becomes "POST".
			set { _webRequest.Method = value.ToUpper(); }
		}


		public int timeout
		{
			get { return _webRequest.Timeout; }
			set { _webRequest.Timeout = value; }
		}


		public P31WebRequest( string url )
		{
			// ServicePointManager is process-wide, so constructing any instance sets this
			// validator for every HttpWebRequest in the domain.
			ServicePointManager.ServerCertificateValidationCallback = certificateValidator;
			_webRequest = (HttpWebRequest)WebRequest.Create( url );
		}


		public static bool certificateValidator( System.Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors )
		{
			// Accepts a certificate only when the platform reported no SSL policy errors.
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}


		public void addHeader( string name, string val )
		{
			_webRequest.Headers.Add( name, val );
		}


		public void addHeaders( Dictionary<string, string> headers )
		{
			foreach( var pair in headers )
				_webRequest.Headers.Add( pair.Key, pair.Value );
		}


		/// <summary>
		/// Builds a query string from string values only; other values are dropped, and "&amp;"
		/// precedes every pair after the first. For example, {a:"1", n:5, b:"2"} gives
		/// "a=1&amp;b=2".
		/// </summary>
		public static string dictionaryToKeyValueString( Dictionary<string, object> parameters )
		{
			var shouldSkipAmp = true;
			var sb = new StringBuilder();

			foreach( var pair in parameters )
			{
				if( pair.Value is string )
				{
					sb.AppendFormat( "{0}{1}={2}", shouldSkipAmp ? string.Empty : "&", WWW.EscapeURL( pair.Key ), WWW.EscapeURL( pair.Value as string ) );
					shouldSkipAmp = false;
				}
			}

			return sb.ToString();
		}


		/// <summary>
		/// Also sets the request's ContentType as a side effect. Strings are escaped, other values
		/// are written with their ToString output, and every pair ends with "&amp;", so {a:"1",
		/// b:"2"} gives "a=1&amp;b=2&amp;".
		/// </summary>
		private byte[] dictionaryToPostData( Dictionary<string, object> parameters )
		{
			_webRequest.ContentType = "application/x-www-form-urlencoded";

			var sb = new StringBuilder();
			foreach( var pair in parameters )
			{
				// URL encoding will make the json blow up so we ignore it here
				var val = pair.Value;
				if( val is string )
					val = WWW.EscapeURL( (string)val );

				sb.AppendFormat( "{0}={1}&", WWW.EscapeURL( pair.Key ), val );
			}

			return Encoding.ASCII.GetBytes( sb.ToString() );
		}


		/// <summary>
		/// sends the request with no parameters
		/// </summary>
		public void send( Action<P31WebResponse, WebException> completionHandler )
		{
			send( null, completionHandler );

		}


		/// <summary>
		/// sends the request with the parameters encoded into a query string or in the postFields.
		/// </summary>
		public void send( Dictionary<string, object> postFields, Action<P31WebResponse, WebException> completionHandler )
		{
			ThreadPool.QueueUserWorkItem( ( obj ) =>
			{
				// perform some safety checks for our method type. GET and HEAD cannot have a body
				if( _webRequest.Method == "GET" || _webRequest.Method == "HEAD" )
				{
					// ContentLength is set below only for POST or PUT, so this rejects a GET or
					// HEAD whose length was set by the caller.
					if( _webRequest.ContentLength > 0 )
					{
						completionHandler( null, new WebException( "GET or HEAD request sent with a non-zero content length" ) );
						return;
					}
				}

				// we only support POST from here on out so if its not a POST or PUT, whatever and just fall to the GetResponse. Are there any others
				// we would possibly want to support? HEAD is but that would just be an immediate GetResponse call. DELETE, perhaps?
				if( postFields != null && postFields.Count > 0 )
				{
					if( _webRequest.Method == "POST" || _webRequest.Method == "PUT" )
					{
						// turn our postFields into post data and write it to the request
						var postData = encodePostAsJson ? Encoding.UTF8.GetBytes( postFields.toJson() ) : dictionaryToPostData( postFields );
						// ContentLength must be set before the request stream is opened.
						_webRequest.ContentLength = postData.Length;
						using( var stream = _webRequest.GetRequestStream() )
							stream.Write( postData, 0, postData.Length );
					}
				}

				// get the response
				try
				{
					using( var response = (HttpWebResponse)_webRequest.GetResponse() )
					{
						// The response is disposed when the handler returns, so the handler must
						// read responseText before returning.
						completionHandler( new P31WebResponse( response ), null );
						response.Close();
					}
				}
				catch( WebException e )
				{
					completionHandler( null, e );
				}
				catch( Exception e )
				{
					Debug.LogError( "bad things just went down. We got an Exception instead of a WebException when performing a request: " + e );
				}
			} );
		}
	}
}
