namespace SpaceClaim.Section {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using SpaceClaim.Collections;
    using SpaceClaim.Geometry;

    /// <summary>
    /// Process-wide cache of planar sections, keyed weakly by body master, shared by all callers.
    /// </summary>
    public class SectionManager {
        /// <summary>
        /// Sections with the same master and coincident planes count as duplicates. CompactionCheck
        /// decides when dead entries may be purged.
        /// </summary>
        private static readonly WeakMultiValueDictionary<INominalBodyMaster, PlanarSection> sections =
            new WeakMultiValueDictionary<INominalBodyMaster, PlanarSection>(EqualSections, CompactionCheck);

        private static bool EqualSections(PlanarSection a, PlanarSection b) {
            return a.MasterBody == b.MasterBody &&
                   Plane.Coincident(a.SectionPlane, b.SectionPlane);
        }

        private static volatile int compactionSuspensionLevel = 0;
        /// <summary>
        /// Starts at -1 so the first check always passes, because GC.CollectionCount is never
        /// negative.
        /// </summary>
        private static volatile int lastCollectionCount = -1;

        /// <summary>
        /// Compaction is allowed only while nothing suspends it, and at most once per new gen-0
        /// collection count. Weak entries can only die through a collection.
        /// </summary>
        private static bool CompactionCheck() {
            if (compactionSuspensionLevel > 0) {
                return false;
            }

            int collectionCount = CollectionCount();
            if (collectionCount == lastCollectionCount) {
                return false;
            }

            lastCollectionCount = collectionCount;
            return true;
        }

        private static void IncrementCompactionSuspensionLevel() {
            System.Threading.Interlocked.Increment(ref compactionSuspensionLevel);
        }

        /// <summary>
        /// An extra dispose would push the level below zero, so it is reset to 0. Compaction runs
        /// only when the outermost scope ends through Dispose, not through a finalizer.
        /// </summary>
        private static void DecrementCompactionSuspensionLevel(bool compact) {
            int suspensionLevel = System.Threading.Interlocked.Decrement(ref compactionSuspensionLevel);
            if (suspensionLevel < 0) {
                System.Threading.Interlocked.Exchange(ref compactionSuspensionLevel, 0);
                suspensionLevel = 0;
            }

            if (suspensionLevel == 0 & compact) {
                sections.Compact();
            }
        }

        [Conditional("DEBUG")]
        private static void AssertValid() {
            try {
                foreach (KeyValuePair<INominalBodyMaster, ICollection<PlanarSection>> kvp in sections) {
                    if (kvp.Value != null) {
                        foreach (PlanarSection section in kvp.Value) {
                        }
                    }
                }
            }
            catch (Exception) {}
        }

        private static int CollectionCount() {
            return GC.CollectionCount(0);
        }

        private class SuspendCompactionState : SpaceClaim.Disposable {
            internal SuspendCompactionState() {
                SectionManager.IncrementCompactionSuspensionLevel();
            }

            protected override void Dispose(bool disposing) {
                try {
                    SectionManager.DecrementCompactionSuspensionLevel(disposing);
                }
                finally {
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// Scopes may nest. Compaction waits until the outermost returned object is disposed.
        /// </summary>
        public static IDisposable SuspendCompaction() {
            return new SuspendCompactionState();
        }

        /// <overloads>
        /// <summary>
        ///   <para>Return a planar section of the specified nominal body. This will return an already
        /// existing section if it lies in the same plane. Otherwise a new section is created.
        ///   </para>
        /// </summary>
        /// </overloads>
        /// 
        /// <summary>
        ///   <para>Return a planar section of the specified nominal body. This will return an already existing
        /// section if it lies in the same plane. Otherwise a new section is created.</para>
        /// </summary>
        /// 
        /// <param name="nomBody">
        ///   <para>The nominal body to section.</para>
        /// </param>
        /// <param name="plane">
        ///   <para>The plane to intersect with the nominal body. The z direction of the plane defines
        /// the line of sight.</para>
        /// </param>
        /// 
        /// <returns>
        ///   <para>A new or cached planar section.</para>
        /// </returns>
        public static PlanarSection DemandPlanarSection(INominalBody nomBody, IPlane plane) {
            // Same as passing needExactMatch = false.
            return DemandPlanarSection(nomBody, plane, false);
        }

        /// <overloads>
        /// <summary>
        ///   <para>Return a planar section of the specified nominal body. This will return an
        /// already existing section if it lies in the same plane. Otherwise a new section is
        /// created.</para>
        /// </summary>
        /// </overloads>
        /// 
        /// <summary>
        ///   <para>Return a planar section of the specified nominal body. This will return an already existing
        /// section if it lies in the same plane. Otherwise a new section is created.</para>
        /// </summary>
        /// 
        /// <param name="nomBody">
        ///   <para>The nominal body to section.</para>
        /// </param>
        /// <param name="plane">
        ///   <para>The plane to intersect with the nominal body. The z direction of the plane defines
        /// the line of sight.</para>
        /// </param>
        /// <param name="needExactMatch">
        ///   <para>Whether we need a section with an exact plane match or not.</para>
        /// </param>
        /// 
        /// <returns>
        ///   <para>A new or cached planar section.</para>
        /// </returns>
        public static PlanarSection DemandPlanarSection(INominalBody nomBody, IPlane plane, bool needExactMatch)
        {
            // nomBody must also be an INominalBodyMaster, or the cast throws InvalidCastException.
            // A new section is built only when no cached section for this master matches.
            INominalBodyMaster nomBodyMaster = (INominalBodyMaster)nomBody;
            return sections.DemandValue(nomBodyMaster,
                s => s.Matches(nomBodyMaster, plane, needExactMatch),
                _ => new PlanarSection(nomBodyMaster, plane));
        }
    }
}
