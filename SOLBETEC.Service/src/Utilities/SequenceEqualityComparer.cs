using System.Collections.Generic;
using System.Linq;

namespace SOLBETEC.Service.Utilities
{
	/// <summary>
	/// Compares two sequences element by element with the given element comparer. Two nulls are
	/// equal, one null is not.
	/// </summary>
	internal sealed class SequenceEqualityComparer<T> : IEqualityComparer<IEnumerable<T>>
	{
		private readonly IEqualityComparer<T> _elementComparer;

		public SequenceEqualityComparer(IEqualityComparer<T> elementComparer = null)
		{
			_elementComparer = elementComparer ?? EqualityComparer<T>.Default;
		}

		public bool Equals(IEnumerable<T> x, IEnumerable<T> y)
		{
			if (ReferenceEquals(x, y))
				return true;
			if (x is null || y is null)
				return false;

			return x.SequenceEqual(y, _elementComparer);
		}

		public int GetHashCode(IEnumerable<T> obj)
		{
			unchecked
			{
				return obj?.Aggregate(17, (hash, item) => (hash * 397) ^ (item is null ? 0 : _elementComparer.GetHashCode(item))) ?? 0;
			}
		}
	}
}
