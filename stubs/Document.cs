// Stands in for the host CAD program: a document holding bodies made from modeler bodies.
namespace SpaceClaim {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SpaceClaim.Geometry;
    using SpaceClaim.Modeler;

    /// <summary>
    /// A definition in a document: its id, its update state, and its parent.
    /// </summary>
    internal abstract class Definition : IDefinition {
        protected Definition(IDefinition parent) {
            this.Parent = parent;
        }

        public ObjectId Id { get; } = ObjectId.Create();
        public ObjectId UpdateState { get; private set; } = ObjectId.Create();
        public IDefinition Parent { get; }

        /// <summary>
        /// Gives a new update state when the definition changed, and returns whether it did.
        /// </summary>
        internal bool Renew(bool changed) {
            if (changed) {
                this.UpdateState = ObjectId.Create();
            }
            return changed;
        }
    }

    public sealed class Document : IDocument {
        private readonly Dictionary<ObjectId, Definition> definitions = new Dictionary<ObjectId, Definition>();

        public ObjectId UpdateState { get; private set; } = ObjectId.Create();

        /// <summary>
        /// The host asserts when a document's transaction completes inside this scope; this
        /// stand-in has no transactions, so the scope guards nothing.
        /// </summary>
        public static IDisposable EnableAssertOnDocumentCompletion() {
            return new Scope();
        }

        internal IDefinition Resolve(ObjectId id) {
            return this.definitions.TryGetValue(id, out Definition definition) ? definition : null;
        }

        internal void Add(Definition definition) {
            this.definitions.Add(definition.Id, definition);
        }

        internal void Remove(Definition definition) {
            this.definitions.Remove(definition.Id);
        }

        internal void Renew() {
            this.UpdateState = ObjectId.Create();
        }

        private sealed class Scope : IDisposable {
            public void Dispose() {
            }
        }
    }

    /// <summary>
    /// A body in a document, made from a modeler body (a PolyhedralBody), with one face definition
    /// per modeler face and one edge definition per modeler edge. It is its own master and its own
    /// evaluation context.
    /// </summary>
    public sealed class NominalBody : INominalBodyMaster, IEvalContext, IBounded {
        private readonly Document document;
        private BodyDef definition;

        public NominalBody(Document document, ISolidBody body) {
            this.document = document;
            this.definition = new BodyDef(document, (PolyhedralBody)body);
            document.Renew();
        }

        public IEvalContext Context => this;
        public IDocument Document => this.document;
        public ObjectId Id { get; } = ObjectId.Create();
        public INominalBodyDef Definition => this.definition;

        public static bool GetAllowDisjoint(BooleanOperation operation) {
            // A cut may leave the target in several pieces.
            return operation == BooleanOperation.CutTargetWithTool;
        }

        public object GetEvaluation(ObjectId id) {
            IDefinition child = this.document.Resolve(id);
            return this.definition != null && child != null && child.Parent == this.definition ? child : null;
        }

        /// <summary>
        /// Gives the body a new modeler body. Faces and edges that are still there, on the same
        /// point indices, keep their ids, and those whose points moved get a new update state;
        /// the others are removed or added.
        /// </summary>
        public void Replace(ISolidBody body) {
            this.definition.Replace((PolyhedralBody)body);
            this.document.Renew();
        }

        /// <summary>
        /// Deletes the body: its definition becomes null.
        /// </summary>
        public void Delete() {
            foreach (IDefinition child in this.definition.GetChildren<IDefinition>()) {
                this.document.Remove((Definition)child);
            }
            this.document.Remove(this.definition);
            this.definition = null;
            this.document.Renew();
        }

        public Box GetBoundingBox(Matrix trans) {
            return this.definition == null ? Box.Empty : this.definition.Body.GetBoundingBox(trans);
        }

        private sealed class BodyDef : Definition, INominalBodyDef, IRawFormTemplate {
            private readonly Dictionary<ObjectId, FaceDef> faces = new Dictionary<ObjectId, FaceDef>();
            private readonly Dictionary<ObjectId, EdgeDef> edges = new Dictionary<ObjectId, EdgeDef>();
            private readonly Dictionary<IFace, ObjectId> faceIds = new Dictionary<IFace, ObjectId>();
            private readonly Dictionary<IEdge, ObjectId> edgeIds = new Dictionary<IEdge, ObjectId>();
            private readonly Document document;
            private long lastChange;

            public BodyDef(Document document, PolyhedralBody body) : base(null) {
                this.document = document;
                this.Body = body;
                document.Add(this);
                this.ChangeState = new ChangeState(0);
                foreach (IFace face in body.Faces) {
                    this.AddFace(new FaceDef(this), face);
                }
                foreach (IEdge edge in body.Edges) {
                    this.AddEdge(new EdgeDef(this), edge);
                }
            }

            public IDocument Document => this.document;
            public IRawFormTemplate RawFormTemplate => this;
            public ChangeState ChangeState { get; private set; }
            public PolyhedralBody Body { get; private set; }
            ISolidBody IRawFormTemplate.Body => this.Body;

            /// <summary>
            /// This stand-in makes no moves: the change is the identity when no face or edge was
            /// changed, added or removed since that state, and unknown otherwise.
            /// </summary>
            public bool TryGetTransformChange(ChangeState since, out Matrix change) {
                change = since.Serial >= this.lastChange ? Matrix.Identity : null;
                return change != null;
            }

            public void Replace(PolyhedralBody body) {
                var oldFaces = this.faces.Values.ToDictionary(face => FaceKey((ModelerFace)face.Face));
                var oldEdges = this.edges.Values.ToDictionary(edge => EdgeKey((ModelerEdge)edge.Edge));
                this.faces.Clear();
                this.faceIds.Clear();
                this.edges.Clear();
                this.edgeIds.Clear();
                bool changed = false;
                foreach (ModelerFace face in body.Faces) {
                    changed |= !oldFaces.Remove(FaceKey(face), out FaceDef old) || old.Renew(!SameLoop((ModelerFace)old.Face, face));
                    this.AddFace(old ?? new FaceDef(this), face);
                }
                foreach (ModelerEdge edge in body.Edges) {
                    changed |= !oldEdges.Remove(EdgeKey(edge), out EdgeDef old) ||
                        old.Renew(old.Edge.StartPoint != edge.StartPoint || old.Edge.EndPoint != edge.EndPoint);
                    this.AddEdge(old ?? new EdgeDef(this), edge);
                }
                foreach (Definition removed in oldFaces.Values.Cast<Definition>().Concat(oldEdges.Values)) {
                    this.document.Remove(removed);
                    changed = true;
                }
                this.Body = body;
                this.ChangeState = new ChangeState(this.ChangeState.Serial + 1);
                if (changed) {
                    this.lastChange = this.ChangeState.Serial;
                    this.Renew(true);
                }
            }

            private static string FaceKey(ModelerFace face) => string.Join(",", face.Loop.OrderBy(v => v));

            private static (int, int) EdgeKey(ModelerEdge edge) => (edge.Start, edge.End);

            /// <summary>
            /// True for the same points in the same turn, from any start.
            /// </summary>
            private static bool SameLoop(ModelerFace a, ModelerFace b) {
                int shift = Array.IndexOf(b.Loop, a.Loop[0]);
                int n = a.Loop.Length;
                return b.Loop.Length == n && Enumerable.Range(0, n).All(i =>
                    a.Loop[i] == b.Loop[(i + shift) % n] && a.LoopPoints[i] == b.LoopPoints[(i + shift) % n]);
            }

            public IList<T> GetChildren<T>() where T : class, IDefinition {
                return this.faces.Values.Cast<IDefinition>().Concat(this.edges.Values).OfType<T>().ToList();
            }

            public IFace GetModelerFace(ObjectId faceId) => this.faces.TryGetValue(faceId, out FaceDef face) ? face.Face : null;
            public IEdge GetModelerEdge(ObjectId edgeId) => this.edges.TryGetValue(edgeId, out EdgeDef edge) ? edge.Edge : null;
            public ObjectId GetDesignFaceId(IFace face) => this.faceIds.TryGetValue(face, out ObjectId id) ? id : ObjectId.Empty;
            public ObjectId GetDesignEdgeId(IEdge edge) => this.edgeIds.TryGetValue(edge, out ObjectId id) ? id : ObjectId.Empty;

            private void AddFace(FaceDef definition, IFace face) {
                definition.Face = face;
                this.faces[definition.Id] = definition;
                this.faceIds[face] = definition.Id;
                if (this.document.Resolve(definition.Id) == null) {
                    this.document.Add(definition);
                }
            }

            private void AddEdge(EdgeDef definition, IEdge edge) {
                definition.Edge = edge;
                this.edges[definition.Id] = definition;
                this.edgeIds[edge] = definition.Id;
                if (this.document.Resolve(definition.Id) == null) {
                    this.document.Add(definition);
                }
            }

            public override string ToString() {
                return "body " + this.Id + " (" + this.faces.Count + " faces)";
            }
        }

        private sealed class FaceDef : Definition, INominalFaceDef, INominalFace {
            public FaceDef(IDefinition parent) : base(parent) {
            }

            public IFace Face { get; set; }
        }

        private sealed class EdgeDef : Definition, INominalEdgeDef, INominalEdge {
            public EdgeDef(IDefinition parent) : base(parent) {
            }

            public IEdge Edge { get; set; }
        }
    }
}
