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

        internal void Renew() {
            this.UpdateState = ObjectId.Create();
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

        public Box GetBoundingBox(Matrix trans) {
            return this.definition == null ? Box.Empty : this.definition.Body.GetBoundingBox(trans);
        }

        private sealed class BodyDef : Definition, INominalBodyDef, IRawFormTemplate {
            private readonly Dictionary<ObjectId, FaceDef> faces = new Dictionary<ObjectId, FaceDef>();
            private readonly Dictionary<ObjectId, EdgeDef> edges = new Dictionary<ObjectId, EdgeDef>();
            private readonly Dictionary<IFace, ObjectId> faceIds = new Dictionary<IFace, ObjectId>();
            private readonly Dictionary<IEdge, ObjectId> edgeIds = new Dictionary<IEdge, ObjectId>();
            private readonly Document document;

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

            public bool TryGetTransformChange(ChangeState since, out Matrix change) {
                change = null;
                return false;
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
                this.document.Add(definition);
            }

            private void AddEdge(EdgeDef definition, IEdge edge) {
                definition.Edge = edge;
                this.edges[definition.Id] = definition;
                this.edgeIds[edge] = definition.Id;
                this.document.Add(definition);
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
