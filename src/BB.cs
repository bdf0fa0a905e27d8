/*
 * Turns non-generic enumerations into typed ones by casting each element to T. A wraps an
 * IEnumerator so that its Current is cast on every read, and B lazily yields each item cast.
 */
namespace Rebex {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal class BB {

        public static IEnumerator<T> A<T>(IEnumerator source) {
            return new CastEnumerator<T>(source);
        }

        public static IEnumerable<T> B<T>(IEnumerable source) {
            foreach (object item in source) {
                // The cast runs only when the caller reaches this item, so a wrongly typed element
                // throws InvalidCastException partway through the loop.
                yield return (T)item;
            }
        }

        private class CastEnumerator<T> : IEnumerator<T>, IDisposable, IEnumerator {
            private readonly IEnumerator _inner;

            public CastEnumerator(IEnumerator inner) {
                this._inner = inner;
            }

            public T Current {
                get {
                    // The cast runs on each read, so an element of the wrong type throws here and
                    // not in MoveNext.
                    return (T)this._inner.Current;
                }
            }

            public void Dispose() { }

            object IEnumerator.Current {
                get {
                    return this._inner.Current;
                }
            }

            public bool MoveNext() {
                return this._inner.MoveNext();
            }

            public void Reset() {
                this._inner.Reset();
            }
        }

    }
}
