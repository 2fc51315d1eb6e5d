/*
 * Settings that point the plug-in at another account service: PLUGIN_SERVICE_URL replaces the
 * scheme and host of the fixed service addresses, and PLUGIN_SERVICE_SECRET gives the shared
 * secret. Unset, the code's own values stay.
 */
using System;

namespace ZendeNor
{
	public static class ServiceSettings
	{
		public static string url( string fixedUrl )
		{
			var baseUrl = Environment.GetEnvironmentVariable( "PLUGIN_SERVICE_URL" );
			if( string.IsNullOrEmpty( baseUrl ) )
				return fixedUrl;
			return baseUrl.TrimEnd( '/' ) + new Uri( fixedUrl ).PathAndQuery;
		}


		public static string secret( string placeholder )
		{
			return Environment.GetEnvironmentVariable( "PLUGIN_SERVICE_SECRET" ) ?? placeholder;
		}
	}
}
