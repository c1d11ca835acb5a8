// Stands in for the host CAD program: the types of its document model.
namespace SpaceClaim {
    using System.Collections.Generic;
    using System.Threading;
    using SpaceClaim.Geometry;
    using SpaceClaim.Modeler;

    /// <summary>
    /// An object's id, and also an update state: each new value comes from a counter.
    /// </summary>
    public struct ObjectId {
        private static long counter;

        public static readonly ObjectId Empty = new ObjectId();

        private readonly long value;

        private ObjectId(long value) {
            this.value = value;
        }

        internal static ObjectId Create() {
            return new ObjectId(Interlocked.Increment(ref counter));
        }

        public bool IsEmpty => this.value == 0;

        public static bool operator ==(ObjectId a, ObjectId b) => a.value == b.value;
        public static bool operator !=(ObjectId a, ObjectId b) => a.value != b.value;
        public override bool Equals(object obj) => obj is ObjectId other && this == other;
        public override int GetHashCode() => this.value.GetHashCode();
        public override string ToString() => "#" + this.value;
    }

    /// <summary>
    /// The id of a definition of type T.
    /// </summary>
    public struct ObjectId<T> where T : class, IDefinition {
        public static readonly ObjectId<T> Empty = new ObjectId<T>();

        public ObjectId(ObjectId id) {
            this.Id = id;
        }

        public ObjectId(T definition) {
            this.Id = ((Definition)(IDefinition)definition).Id;
        }

        public ObjectId Id { get; }

        public bool IsEmpty => this.Id.IsEmpty;

        /// <summary>
        /// The live definition, or null once it is gone.
        /// </summary>
        public T Resolve(IDocument document) => ((Document)document).Resolve(this.Id) as T;

        public static bool operator ==(ObjectId<T> a, ObjectId<T> b) => a.Id == b.Id;
        public static bool operator !=(ObjectId<T> a, ObjectId<T> b) => a.Id != b.Id;
        public override bool Equals(object obj) => obj is ObjectId<T> other && this == other;
        public override int GetHashCode() => this.Id.GetHashCode();
        public override string ToString() => this.Id.ToString();
    }

    /// <summary>
    /// The state of a body after an edit; compared by reference.
    /// </summary>
    public sealed class ChangeState {
        internal ChangeState(long serial) {
            this.Serial = serial;
        }

        internal long Serial { get; }
    }

    public interface IDefinition {
        /// <summary>
        /// New whenever the definition changes.
        /// </summary>
        ObjectId UpdateState { get; }

        /// <summary>
        /// The owning body definition, or null.
        /// </summary>
        IDefinition Parent { get; }
    }

    public interface INominalFaceDef : IDefinition {
    }

    public interface INominalEdgeDef : IDefinition {
    }

    public interface INominalBodyDef : IDefinition {
        IDocument Document { get; }
        IRawFormTemplate RawFormTemplate { get; }

        /// <summary>
        /// A new object after each edit of the body.
        /// </summary>
        ChangeState ChangeState { get; }

        bool TryGetTransformChange(ChangeState since, out Matrix change);

        IList<T> GetChildren<T>() where T : class, IDefinition;
    }

    public interface IDocument {
        /// <summary>
        /// New after each edit in the document.
        /// </summary>
        ObjectId UpdateState { get; }
    }

    public interface IEvalContext {
        IDocument Document { get; }

        /// <summary>
        /// The INominalFace or INominalEdge of that id, or null.
        /// </summary>
        object GetEvaluation(ObjectId id);
    }

    public interface INominalFace {
        ObjectId Id { get; }
    }

    public interface INominalEdge {
        ObjectId Id { get; }
    }

    public interface INominalBody {
    }

    public interface INominalBodyMaster : INominalBody {
        IEvalContext Context { get; }
        ObjectId Id { get; }

        /// <summary>
        /// Null once the body is deleted.
        /// </summary>
        INominalBodyDef Definition { get; }
    }

    /// <summary>
    /// A body's modeler form, and the ids that join its faces and edges to their definitions.
    /// </summary>
    public interface IRawFormTemplate {
        ISolidBody Body { get; }
        IFace GetModelerFace(ObjectId faceId);
        IEdge GetModelerEdge(ObjectId edgeId);
        ObjectId GetDesignFaceId(IFace face);
        ObjectId GetDesignEdgeId(IEdge edge);
    }
}
