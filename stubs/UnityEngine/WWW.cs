/*
 * Stands in for Unity's WWW: a GET request that runs in the background; isDone turns true when it
 * ends, then error (null on success), bytes and text hold the outcome.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW
	{
		static readonly HttpClient _client = new HttpClient();
		readonly Task<byte[]> _task;


		public WWW( string url )
		{
			_task = Task.Run( async () =>
			{
				using( var response = await _client.GetAsync( url ) )
				{
					if( !response.IsSuccessStatusCode )
						throw new Exception( (int)response.StatusCode + " " + response.ReasonPhrase );
					return await response.Content.ReadAsByteArrayAsync();
				}
			} );
		}


		public bool isDone { get { return _task.IsCompleted; } }

		public float progress { get { return isDone ? 1f : 0f; } }

		public string error { get { return _task.IsFaulted ? _task.Exception.GetBaseException().Message : null; } }

		public byte[] bytes { get { return _task.Result; } }

		public string text { get { return Encoding.UTF8.GetString( bytes ); } }


		public static string EscapeURL( string s )
		{
			return System.Net.WebUtility.UrlEncode( s );
		}
	}
}
