/*
 * A dictionary that several threads may read and fill at once; CacheResolver keeps its member
 * maps in it.
 */
using System.Collections.Generic;

namespace ZendeNor.Reflection
{
	public class SafeDictionary<TKey, TValue>
	{
		readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();


		public bool TryGetValue( TKey key, out TValue value )
		{
			lock( _dictionary )
				return _dictionary.TryGetValue( key, out value );
		}


		public void Add( TKey key, TValue value )
		{
			lock( _dictionary )
				_dictionary[key] = value;
		}
	}
}
