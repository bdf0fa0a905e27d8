using System.Collections;
using System.Collections.Generic;

namespace Rebex
{
	/// <summary>
	/// Wrapper for non-generic enumerables to be used as a generic ones.
	/// </summary>
	internal class EnumerableAdapter
	{
		/// <summary>
		/// Returns generic enumerator which is a wrapper for the specified non-generic one.
		/// </summary>
		public static IEnumerator<T> Create<T>(IEnumerator e)
		{
			return new EnumeratorAdapter<T>(e);
		}

		/// <summary>
		/// Returns generic enumerable which is a wrapper for the specified non-generic one.
		/// </summary>
		public static IEnumerable<T> Create<T>(IEnumerable e)
		{
			// Items are cast to T as the source yields them, so a wrong element type fails with
			// InvalidCastException during iteration, not when this method is called.
			foreach (T item in e)
				yield return item;
		}

		/// <summary>
		/// Wrapper for non-generic enumerators to be used as a generic ones.
		/// </summary>
		private class EnumeratorAdapter<T> : IEnumerator<T>
		{
			private readonly IEnumerator e;

			public EnumeratorAdapter(IEnumerator e)
			{
				this.e = e;
			}

			public T Current
			{
				get { return (T)e.Current; }
			}

			/// <summary>
			/// Dispose leaves the wrapped enumerator untouched because the non-generic interface
			/// gives no way to release it.
			/// </summary>
			public void Dispose()
			{
				// not possible to dispose the enumerator
			}

			object IEnumerator.Current
			{
				get { return e.Current; }
			}

			public bool MoveNext()
			{
				return e.MoveNext();
			}

			public void Reset()
			{
				e.Reset();
			}
		}
	}
}
