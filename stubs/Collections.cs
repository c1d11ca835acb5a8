// Stands in for the host CAD program: its collection helpers.
namespace SpaceClaim.Collections {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// A hash set; it enumerates in the order of adding while nothing is removed.
    /// </summary>
    public class Set<T> : HashSet<T> {
        public Set() {
        }

        public Set(int capacity) : base(capacity) {
        }

        public Set(IEnumerable<T> items) : base(items) {
        }

        public void AddRange(IEnumerable<T> items) {
            this.UnionWith(items);
        }

        public void RemoveRange(IEnumerable<T> items) {
            this.ExceptWith(items);
        }
    }

    /// <summary>
    /// A list that is made on the first Add.
    /// </summary>
    public class LazyList<T> : IEnumerable<T> {
        private List<T> list;

        public void Add(T item) {
            (this.list ?? (this.list = new List<T>())).Add(item);
        }

        public int Count => this.list == null ? 0 : this.list.Count;

        public IList<T> List => this.list ?? EmptyList<T>.Default;

        public IEnumerator<T> GetEnumerator() => this.List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public static class EmptyCollection<T> {
        public static readonly ICollection<T> Default = Array.Empty<T>();
    }

    public static class EmptyList<T> {
        public static readonly IList<T> Default = Array.Empty<T>();
    }

    /// <summary>
    /// A read-only collection over two others, the first's items then the second's.
    /// </summary>
    public sealed class CompoundCollection<T> : ICollection<T> {
        private readonly ICollection<T> first;
        private readonly ICollection<T> second;

        private CompoundCollection(ICollection<T> first, ICollection<T> second) {
            this.first = first;
            this.second = second;
        }

        public static ICollection<T> Create(ICollection<T> first, ICollection<T> second) {
            return new CompoundCollection<T>(first, second);
        }

        public int Count => this.first.Count + this.second.Count;
        public bool IsReadOnly => true;
        public bool Contains(T item) => this.first.Contains(item) || this.second.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) {
            this.first.CopyTo(array, arrayIndex);
            this.second.CopyTo(array, arrayIndex + this.first.Count);
        }

        public IEnumerator<T> GetEnumerator() => this.first.Concat(this.second).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public void Add(T item) => throw new NotSupportedException("The collection is read-only.");
        public bool Remove(T item) => throw new NotSupportedException("The collection is read-only.");
        public void Clear() => throw new NotSupportedException("The collection is read-only.");
    }

    public static class ArrayHelper {
        public static T[] Array<T>(T item) => new[] { item };
    }

    public static class CollectionHelper {
        public static ICollection<T> Create<T>(T item) => new[] { item };

        public static T[] ToArray<T>(IEnumerable<T> items) => items.ToArray();
    }

    public static class ListHelper {
        public static IList<T> Create<T>(T item) => new List<T> { item };

        public static void SwapElements<T>(IList<T> list, int i, int j) {
            T item = list[i];
            list[i] = list[j];
            list[j] = item;
        }
    }

    public static class Walk {
        /// <summary>
        /// Pairs the items of both by position, up to the end of the shorter.
        /// </summary>
        public static IEnumerable<(TFirst First, TSecond Second)> InParallel<TFirst, TSecond>(IEnumerable<TFirst> first, IEnumerable<TSecond> second) {
            return first.Zip(second, (a, b) => (a, b));
        }
    }

    public static class MemberExtensions {
        public static bool TryGetSingleMember<T>(this IEnumerable<T> items, out T member) {
            member = default(T);
            int count = 0;
            foreach (T item in items) {
                if (++count > 1) {
                    member = default(T);
                    return false;
                }
                member = item;
            }
            return count == 1;
        }

        /// <summary>
        /// True when there are exactly two items.
        /// </summary>
        public static bool TryGetMembers<T>(this IEnumerable<T> items, out T first, out T second) {
            T[] two = items.Take(3).ToArray();
            bool isPair = two.Length == 2;
            first = isPair ? two[0] : default(T);
            second = isPair ? two[1] : default(T);
            return isPair;
        }

        public static T GetFirstMember<T>(this IEnumerable<T> items) => items.First();

        /// <summary>
        /// The same items in order. The host works up to depth items ahead on other threads; this
        /// stand-in yields each as it is asked for.
        /// </summary>
        public static IEnumerable<T> Pipeline<T>(this IEnumerable<T> items, int depth) {
            foreach (T item in items) {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Values per key, with the keys held weakly: an entry lives as long as its key. Values that
    /// equal says are the same stand once per key; the latest one stored is kept.
    /// </summary>
    public class WeakMultiValueDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
        where TKey : class {
        private readonly Func<TValue, TValue, bool> equal;
        private readonly Func<bool> mayCompact;
        private readonly ConditionalWeakTable<TKey, List<TValue>> values = new ConditionalWeakTable<TKey, List<TValue>>();
        private readonly List<SpaceClaim.WeakReference<TKey>> keys = new List<SpaceClaim.WeakReference<TKey>>();

        public WeakMultiValueDictionary(Func<TValue, TValue, bool> equal, Func<bool> mayCompact) {
            this.equal = equal;
            this.mayCompact = mayCompact;
        }

        /// <summary>
        /// The key's first value that match accepts, else a new one from create, stored.
        /// </summary>
        public TValue DemandValue(TKey key, Func<TValue, bool> match, Func<TKey, TValue> create) {
            lock (this.keys) {
                if (this.mayCompact()) {
                    this.Compact();
                }
                if (!this.values.TryGetValue(key, out List<TValue> keyValues)) {
                    keyValues = new List<TValue>();
                    this.values.Add(key, keyValues);
                    this.keys.Add(new SpaceClaim.WeakReference<TKey>(key));
                }
                foreach (TValue value in keyValues) {
                    if (match(value)) {
                        return value;
                    }
                }
                TValue created = create(key);
                keyValues.RemoveAll(value => this.equal(value, created));
                keyValues.Add(created);
                return created;
            }
        }

        /// <summary>
        /// Drops the entries whose key has died.
        /// </summary>
        public void Compact() {
            lock (this.keys) {
                this.keys.RemoveAll(key => key.Target == null);
            }
        }

        public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator() {
            var live = new List<KeyValuePair<TKey, ICollection<TValue>>>();
            lock (this.keys) {
                foreach (SpaceClaim.WeakReference<TKey> reference in this.keys) {
                    TKey key = reference.Target;
                    if (key != null && this.values.TryGetValue(key, out List<TValue> keyValues)) {
                        live.Add(new KeyValuePair<TKey, ICollection<TValue>>(key, keyValues.ToArray()));
                    }
                }
            }
            return live.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
