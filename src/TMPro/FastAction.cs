using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction /*growable list of delegates that allows us to remove items quickly*/
    {
        /// <summary>
        /// The lookup maps each delegate to its list node, so Remove needs no list search.
        /// </summary>
        private LinkedList<Action> delegates = new LinkedList<Action>();
        private Dictionary<Action, LinkedListNode<Action>> lookup = new Dictionary<Action, LinkedListNode<Action>>();

        public void Add(Action rhs)
        {
            // A delegate added twice is kept once and called once.
            if (lookup.ContainsKey(rhs))
                return;

            LinkedListNode<Action> node = delegates.AddLast(rhs);
            lookup[rhs] = node;
        }

        public void Remove(Action rhs)
        {
            LinkedListNode<Action> node;
            if (lookup.TryGetValue(rhs, out node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }

        /// <summary>
        /// Calls delegates in the order they were added. A delegate that removes itself in its own
        /// callback loses its Next, so the loop goes on from the node saved before the call.
        /// </summary>
        public void Call()
        {
            var node = delegates.First;
            while (node != null)
            {
                var next = node.Next;
                node.Value();
                node = node.List != null ? node.Next : next;
            }
        }
    }
}
