/*
 * Dictionary that also keeps its keys in order of last assignment, so Keys enumerates in that
 * order; lookups go through the hash dictionary and the list only records order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LauncherLoaderWinForms.Util
{
	public class LinkedDictionary<TKey, TValue>
	{
		private readonly IDictionary<TKey, TValue> _dict = new Dictionary<TKey, TValue>();
		private readonly IList<TKey> _keys = new List<TKey>();

		public TValue this[TKey key]
		{
			get { return _dict[key]; }
			set
			{
				_dict[key] = value;
				// Reassigning a key moves it to the end: setting a, then b, then a again gives the
				// order b, a; the removal scans the whole list.
				_keys.Remove(key);
				_keys.Add(key);
			}
		}

		public IList<TKey> Keys
		{
			// Wraps the live key list, so a caller that removes keys while enumerating must copy
			// it first.
			get { return new ReadOnlyCollection<TKey>(_keys); }
		}

		public bool ContainsKey(TKey key)
		{
			return _dict.ContainsKey(key);
		}

		public void Remove(TKey key)
		{
			_dict.Remove(key);
			_keys.Remove(key);
		}

		public TValue GetOrDefault(TKey key, TValue def = default(TValue))
		{
			return _dict.TryGetValue(key, out TValue value) ? value : def;
		}
	}
}
