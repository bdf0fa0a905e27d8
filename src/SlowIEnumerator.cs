/*
 * Adapts non-generic collections to the generic interfaces by casting each element to T as it is
 * read, through either a wrapping enumerator or a lazy iterator; a bad element type fails the cast
 * only when that element is reached, not when the adapter is created.
 */
using System.Collections.Generic;
using System.Collections;

namespace Rebex
{
    internal class SlowIEnumerator
    {
        public static IEnumerator<T> GetTypedEnumerator<T>(IEnumerator source)
        {
            return new TypedEnumerator<T>(source);
        }

        public static IEnumerable<T> Cast<T>(IEnumerable source)
        {
            foreach (object item in source)
                yield return (T)item;
        }

        private class TypedEnumerator<T> : IEnumerator<T>
        {
            private readonly IEnumerator _source;

            public TypedEnumerator(IEnumerator source)
            {
                _source = source;
            }

            public T Current
            {
                get { return (T)_source.Current; }
            }

            /// <summary>
            /// Disposing does nothing, and the wrapped enumerator is not disposed.
            /// </summary>
            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get { return _source.Current; }
            }

            public bool MoveNext()
            {
                return _source.MoveNext();
            }

            public void Reset()
            {
                _source.Reset();
            }
        }
    }
}
