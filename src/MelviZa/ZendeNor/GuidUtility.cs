/*
 * Name-based (version 5) GUIDs, made by the UUIDNext package.
 */
using System;

namespace ZendeNor
{
	public static class GuidUtility
	{
		/// <summary>
		/// The RFC 4122 namespace for names that are URLs.
		/// </summary>
		public static readonly Guid UrlNamespace = new Guid( "6ba7b811-9dad-11d1-80b4-00c04fd430c8" );


		public static Guid Create( Guid namespaceId, string name )
		{
			return UUIDNext.Uuid.NewNameBased( namespaceId, name );
		}
	}
}
