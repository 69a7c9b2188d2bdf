using System.Collections.Generic;

namespace SOLBETEC.Service.Extensions
{
	internal static class DictionaryExtensions
	{
		/// <summary>
		/// Two dictionaries are equal when they hold the same keys with equal values. Two nulls
		/// are equal, one null is not.
		/// </summary>
		public static bool DictionaryEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
		{
			if (ReferenceEquals(first, second))
				return true;
			if (first == null || second == null || first.Count != second.Count)
				return false;

			var valueComparer = EqualityComparer<TValue>.Default;
			foreach (KeyValuePair<TKey, TValue> pair in first)
			{
				if (!second.TryGetValue(pair.Key, out TValue secondValue) || !valueComparer.Equals(pair.Value, secondValue))
					return false;
			}

			return true;
		}
	}
}
