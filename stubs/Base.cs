// Stands in for the host CAD program: the root namespace's base classes and helpers.
namespace SpaceClaim {
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Builds the text of an object: its type name, then statements, then name=value properties.
    /// </summary>
    public class StringFormat {
        private readonly StringBuilder text;
        private bool hasParts;

        public StringFormat(string name) {
            this.text = new StringBuilder(name);
        }

        public void AddStatement(string statement) {
            this.Append(statement);
        }

        public void AddProperty(string name, object value) {
            this.Append(name + "=" + value);
        }

        private void Append(string part) {
            this.text.Append(this.hasParts ? ", " : " ");
            this.text.Append(part);
            this.hasParts = true;
        }

        public override string ToString() {
            return this.text.ToString();
        }
    }

    /// <summary>
    /// Base of the host's objects: ToString gives the text of StringFormat.
    /// </summary>
    public abstract class Base {
        protected virtual StringFormat StringFormat => new StringFormat(this.GetType().Name);

        public override string ToString() {
            return this.StringFormat.ToString();
        }
    }

    public abstract class Disposable : IDisposable {
        ~Disposable() {
            this.Dispose(false);
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
        }

        public static void DisposeIfPossible(object item) {
            (item as IDisposable)?.Dispose();
        }
    }

    public static class Variables {
        public static void Swap<T>(ref T first, ref T second) {
            T temp = first;
            first = second;
            second = temp;
        }
    }

    public static class TryGetHelper {
        public static bool Failed<T1, T2>(out T1 first, out T2 second) {
            first = default(T1);
            second = default(T2);
            return false;
        }
    }

    /// <summary>
    /// A weak reference whose target can be read and replaced.
    /// </summary>
    public class WeakReference<T> where T : class {
        private readonly System.WeakReference<T> reference;

        public WeakReference(T target) {
            this.reference = new System.WeakReference<T>(target);
        }

        public T Target {
            get { return this.reference.TryGetTarget(out T target) ? target : null; }
            set { this.reference.SetTarget(value); }
        }
    }

    /// <summary>
    /// Debug switches. The host sets them from its debug settings; this stand-in sets none.
    /// </summary>
    public static class DebugKeys {
        public const string CopiusSectionDebugOutput = "CopiusSectionDebugOutput";
        public const string DebugAssertOnSectionUpdate = "DebugAssertOnSectionUpdate";

        private static readonly HashSet<string> setKeys = new HashSet<string>();

        public static bool ContainsKey(string key) {
            return setKeys.Contains(key);
        }

        /// <summary>
        /// True when the key is set and its test is wanted.
        /// </summary>
        public static bool TestKey(string key, bool wanted) {
            return wanted && ContainsKey(key);
        }
    }

    /// <summary>
    /// The licensed features. This stand-in grants none of them, and nothing can change that.
    /// </summary>
    public sealed class License {
        public static readonly License Instance = new License();

        private License() {
        }

        public bool IsSuperSketcherEnabled => false;
    }
}
