/*
 * Tracks which children of a body definition still need processing. Ids wait in a queue, and once
 * dequeued they move into a list of states that records each child's UpdateState at that moment.
 * Update compares those records with the document: children that vanished or were reparented go to
 * a removed set, and children whose UpdateState moved go back into the queue. It then appends the
 * body's new children that are in neither list. Callers drain the queue through Dequeue, and the
 * next Update measures changes against the states recorded there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpaceClaim.Geometry;
using SpaceClaim.Collections;

namespace SpaceClaim.Section
{
    internal class ChildQueue<TChild>
        where TChild : class, IDefinition
    {
        #region Child states

        /// <summary>
        /// Children already taken off the queue, each paired with the UpdateState it had when
        /// dequeued. Update keeps only entries whose child still belongs to the body and is
        /// unchanged.
        /// </summary>
        readonly List<ObjectState<TChild>> childStates = new List<ObjectState<TChild>>();

        #endregion

        #region Child queue

        /// <summary>
        /// Ids still waiting to be processed. GetAddedBodyChildren skips ids found here or in
        /// childStates, so a child tracked in either list is not added again.
        /// </summary>
        readonly List<ObjectId<TChild>> childQueue = new List<ObjectId<TChild>>();

        /// <summary>
        /// Reports removed and changed children to updateAction after the queue is rebuilt, so the
        /// callback also sees the queued ids whose child vanished. The callback is skipped when
        /// nothing was removed or changed.
        /// </summary>
        public void Update(INominalBodyDef bodyDef, Action<ICollection<ObjectId<TChild>>> updateAction)
        {
            Set<ObjectId<TChild>> removedChildren = new Set<ObjectId<TChild>>();
            Set<ObjectId<TChild>> changedChildren = new Set<ObjectId<TChild>>();
            // States are checked first. Changed ids are taken out of childStates here and then
            // handed to UpdateChildQueue to be queued again.
            UpdateChildStates(bodyDef, childStates, removedChildren, changedChildren);

            UpdateChildQueue(bodyDef, childQueue, childStates, removedChildren, changedChildren);

            if (updateAction != null)
            {
                if (removedChildren.Count != 0 || changedChildren.Count != 0)
                    updateAction(CompoundCollection<ObjectId<TChild>>.Create(removedChildren, changedChildren));
            }
        }

        public int TotalCount { get { return childStates.Count + childQueue.Count; } }
        public int QueueCount { get { return childQueue.Count; } }
        public int StatesCount { get { return childStates.Count; } }

        public void Clear()
        {
            childStates.Clear();
            childQueue.Clear();
        }

        public bool QueueContains(ObjectId<TChild> childId)
        {
            return childQueue.Contains(childId);
        }

        public void Dequeue(IDocument doc, ObjectId<TChild> childId)
        {
            // Records the child's current UpdateState so a later Update can tell whether it
            // changed since it was handled.
            childStates.Add(new ObjectState<TChild>(childId, childId.Resolve(doc).UpdateState));
            childQueue.Remove(childId);
        }

        public void Dequeue(IDocument doc, ICollection<ObjectId<TChild>> childIds)
        {
            foreach (ObjectId<TChild> childId in childIds)
                childStates.Add(new ObjectState<TChild>(childId, childId.Resolve(doc).UpdateState));

            // When the caller passes the live Queue list itself, removing ids one by one would
            // modify the list being enumerated, so the whole queue is cleared instead.
            if (childIds == childQueue)
                childQueue.Clear();
            else
            {
                foreach (ObjectId<TChild> childId in childIds)
                    childQueue.Remove(childId);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy; passing it to Dequeue takes the clearing path.
        /// </summary>
        public List<ObjectId<TChild>> Queue
        {
            get { return childQueue; }
        }

        #endregion

        #region Private helpers

        private static void UpdateChildStates(
            INominalBodyDef bodyDef,
            List<ObjectState<TChild>> childStates,
            Set<ObjectId<TChild>> removedChildren,
            Set<ObjectId<TChild>> changedChildren)
        {
            // Write index for in-place compaction: kept states are copied down to it and the tail
            // is cut off afterwards. For example, A (gone), B (same), C (same) ends as B, C, with
            // RemoveRange dropping one entry.
            int index = 0;
            IDocument doc = bodyDef.Document;

            for (int i = 0; i < childStates.Count; i++)
            {
                ObjectState<TChild> state = childStates[i];
                ObjectId<TChild> id = state.Id;
                TChild child = id.Resolve(doc);
                // A child counts as removed if its id no longer resolves or it now hangs under a
                // different parent.
                if (child == null || child.Parent != bodyDef)
                    removedChildren.Add(id);
                else if (state.UpdateState != child.UpdateState)
                    changedChildren.Add(id);
                else
                    childStates[index++] = state;
            }
            childStates.RemoveRange(index, childStates.Count - index);
        }

        /// <summary>
        /// Queued ids whose child vanished are also reported as removed. This set is shared with
        /// the caller, whose callback runs after this.
        /// </summary>
        private static void UpdateChildQueue(
            INominalBodyDef bodyDef,
            List<ObjectId<TChild>> queue,
            IEnumerable<ObjectState<TChild>> states,
            Set<ObjectId<TChild>> removedChildren,
            IEnumerable<ObjectId<TChild>> changedChildren)
        {
            int index = 0;
            IDocument doc = bodyDef.Document;

            for (int i = 0; i < queue.Count; i++)
            {
                ObjectId<TChild> id = queue[i];
                TChild child = id.Resolve(doc);
                if (child == null || child.Parent != bodyDef)
                    removedChildren.Add(id);
                else
                    queue[index++] = id;
            }
            queue.RemoveRange(index, queue.Count - index);

            queue.AddRange(changedChildren);
            // Evaluated after the changed ids were appended, so those are excluded from the added
            // set as well.
            queue.AddRange(GetAddedBodyChildren(bodyDef, states, queue));
        }

        private static IEnumerable<ObjectId<TChild>> GetAddedBodyChildren(
            INominalBodyDef bodyDef,
            IEnumerable<ObjectState<TChild>> states,
            IEnumerable<ObjectId<TChild>> queue)
        {
            // Starts from every current child of the body and subtracts the ids already held as
            // states or queued; what remains are new children. The set is built eagerly, so it
            // reflects the queue as it stands at the call.
            IList<TChild> children = bodyDef.GetChildren<TChild>();
            Set<ObjectId<TChild>> ids = new Set<ObjectId<TChild>>(children.Count);

            foreach (TChild child in children)
                ids.Add(new ObjectId<TChild>(child));

            foreach (ObjectState<TChild> state in states)
                ids.Remove(state.Id);

            ids.RemoveRange(queue);

            return ids;
        }


        #endregion
    }
}
