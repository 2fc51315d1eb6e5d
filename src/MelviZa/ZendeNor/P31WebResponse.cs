/*
 * Wraps an HttpWebResponse and captures its status code at construction. Each access to headers
 * copies them into a new dictionary, and the body is read once into a cached string.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Collections.Generic;


namespace ZendeNor
{
	public class P31WebResponse
	{
		public HttpWebResponse _response;

		public int statusCode;
		string _responseText;


		public Dictionary<string, string> headers
		{
			get
			{
				var d = new Dictionary<string, string>( _response.Headers.Count );
				foreach( var key in _response.Headers.AllKeys )
					d.Add( key, _response.Headers[key] );

				return d;
			}
		}


		public string responseText
		{
			get
			{
				// The stream can be read only once, so the first read is cached; that read must
				// happen before the wrapped response is closed.
				if( _responseText == null )
				{
					using( var streamReader = new StreamReader( _response.GetResponseStream() ) )
						_responseText = streamReader.ReadToEnd();
				}

				return _responseText;
			}
		}


		public P31WebResponse( HttpWebResponse response )
		{
			_response = response;
			statusCode = (int)response.StatusCode;
		}
	}
}
