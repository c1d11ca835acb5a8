namespace SpaceClaim.Section {
    using System;

    /// <summary>
    /// Pairs an object id with the update state it was recorded at.
    /// </summary>
    internal struct ObjectState<TDefinition> where TDefinition : class, IDefinition {
        private readonly ObjectId<TDefinition> id;
        private readonly ObjectId updateState;

        public ObjectState(ObjectId<TDefinition> id, ObjectId updateState) {
            this.id = id;
            this.updateState = updateState;
        }

        public ObjectId<TDefinition> Id => this.id;

        public ObjectId UpdateState => this.updateState;
    }

    public struct PlanarSectionUpdateState : IEquatable<PlanarSectionUpdateState>, IComparable<PlanarSectionUpdateState> {
        /// <summary>
        /// Interlocked.Increment returns the new value, so the first issued id is 2; 1 is never
        /// issued.
        /// </summary>
        private static int nextRuntimeId = 1; // save 0 for default instances

        private readonly int id;

        /// <summary>
        /// <para>Represents a value that is never later than any other value.</para>
        /// </summary>
        public static readonly PlanarSectionUpdateState Empty = new PlanarSectionUpdateState();

        /// <summary>
        /// The atomic increment gives each call a distinct id, even across threads, and later calls
        /// get larger ids. Ordering therefore follows creation order.
        /// </summary>
        internal static PlanarSectionUpdateState CreateRuntimeUpdateState() {
            return new PlanarSectionUpdateState(
                System.Threading.Interlocked.Increment(ref PlanarSectionUpdateState.nextRuntimeId));
        }

        private PlanarSectionUpdateState(int id) {
            this.id = id;
        }

        /// <summary>
        /// <para>An underlying value that can be used for arithmetic comparisons.</para>
        /// </summary>
        public int Value => this.id;

        /// <summary>
        /// This is true for both Empty and default(PlanarSectionUpdateState), since both have id 0.
        /// </summary>
        public bool IsEmpty => this.id == 0;

        public static bool operator ==(PlanarSectionUpdateState first, PlanarSectionUpdateState second)
        {
            return first.id == second.id;
        }
        public static bool operator !=(PlanarSectionUpdateState first, PlanarSectionUpdateState second)
        {
            return first.id != second.id;
        }

        /// <summary>
        /// The relational operators compare ids as plain integers, so a state created later
        /// compares greater.
        /// </summary>
        public static bool operator >(PlanarSectionUpdateState first, PlanarSectionUpdateState second) {
            return first.CompareTo(second) > 0;
        }

        public static bool operator >=(PlanarSectionUpdateState first, PlanarSectionUpdateState second) {
            return first.CompareTo(second) >= 0;
        }

        public static bool operator <(PlanarSectionUpdateState first, PlanarSectionUpdateState second) {
            return first.CompareTo(second) < 0;
        }

        public static bool operator <=(PlanarSectionUpdateState first, PlanarSectionUpdateState second) {
            return first.CompareTo(second) <= 0;
        }

        /// <overloads>
        /// <summary>
        /// <para>Evaluates relative update state.</para>
        /// </summary>
        /// </overloads>
        /// 
        /// <summary>
        /// <para>Gets the later of two update states.</para>
        /// </summary>
        /// 
        /// <param name="first">
        /// <para>The first of the pair.</para>
        /// </param>
        /// <param name="second">
        /// <para>The second of the pair.</para>
        /// </param>
        /// 
        /// <returns>
        /// <para>The later of the two pairs.</para>
        /// </returns>
        public static PlanarSectionUpdateState Max(PlanarSectionUpdateState first, PlanarSectionUpdateState second)
        {
            // Keeps the larger id. For example, states with ids 3 and 7 give 7, and Max(Empty, x)
            // gives x for any issued x.
            return new PlanarSectionUpdateState(Math.Max(first.id, second.id));
        }

        /// <summary>
        /// <para>Determines whether the <see cref="IUpdateState"/>
        /// equals the specified <see cref="Object"/>.</para>
        /// </summary>
        /// 
        /// <param name="other">
        /// <para>The other <see cref="IUpdateState"/> object to be
        /// compared.</para>
        /// </param>
        /// 
        /// <returns>
        /// <para><c>true</c> if this <see cref="IUpdateState"/> equals
        /// the other <see cref="IUpdateState"/>; otherwise, <c>false</c>.
        /// </para>
        /// </returns>
        public bool Equals(PlanarSectionUpdateState other)
        {
            // Equality uses only the id. Copies of one state are equal, while two separately
            // created states never are.
            return this == other;
        }

        /// <summary>
        /// <para>Determines whether the <see cref="IUpdateState"/>
        /// equals the specified <see cref="Object"/>.</para>
        /// </summary>
        /// 
        /// <param name="other">
        /// <para>The other <see cref="Object"/> to be compared.</para>
        /// </param>
        /// 
        /// <returns>
        /// <para><c>true</c> if this <see cref="IUpdateState"/> equals
        /// the other <see cref="Object"/>; otherwise, <c>false</c>.
        /// </para>
        /// </returns>
        public override bool Equals(object obj) {
            return obj is PlanarSectionUpdateState && this == (PlanarSectionUpdateState)obj;
        }

        /// <summary>
        /// <para>Gets an integer for use as the hash code.</para>
        /// </summary>
        /// 
        /// <returns>
        /// <para>Integer for use as the hash code.</para>
        /// </returns>
        public override int GetHashCode()
        {
            // The hash uses only the id, so it stays consistent with ==.
            return this.id.GetHashCode();
        }

        /// <summary>
        /// <para>Converts the update state to the representing text.</para>
        /// </summary>
        /// 
        /// <returns>
        /// <para>The string that represents the update state.</para>
        /// </returns>
        public override string ToString()
        {
            return this.id.ToString();
        }

        /// <summary>
        /// <para>Converts the update state to the representing text.</para>
        /// </summary>
        /// 
        /// <returns>
        /// <para>The string that represents the update state.</para>
        /// </returns>
        public string ToString(IFormatProvider formatProvider)
        {
            // Formats only the numeric id.
            return String.Format(formatProvider, "{0}",
                                 this.id);
        }

        /// <summary>
        /// Orders by id. For example, id 2 against id 5 gives a negative result.
        /// </summary>
        public int CompareTo(PlanarSectionUpdateState other)
        {
            return this.id.CompareTo(other.id);
        }
    }
}
