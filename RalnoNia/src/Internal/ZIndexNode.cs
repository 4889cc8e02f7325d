/*
 * Each node is one z-index layer in a tree. It links to its parent, its first and last child and
 * its previous and next sibling, and siblings stay in increasing ZIndex order. DfsIterator is a
 * struct enumerator that foreach uses directly. It visits nodes in pre-order, starting with the
 * node it was created on.
 */
using RalnoNia.Memory;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalnoNia.Internal;
//linked list and tree at the same time
[StructLayout(LayoutKind.Sequential)]
public unsafe partial struct ZIndexNode
{
    public DfsIterator GetDfsIterator()
    {
        return new DfsIterator(ThisPtr);
    }

    public unsafe partial struct DfsIterator
    {
        public DfsIterator(ZIndexNode* node)
        {
            IsFirst = true;
            RootNode = node;
            Node = node;
        }
        /// <summary>
        /// Returns a copy, so each foreach advances its own copy rather than this one.
        /// </summary>
        public DfsIterator GetEnumerator()
        {
            return this;
        }
        public Ptr<ZIndexNode> Current => Node;
        /// <summary>
        /// The first call yields the start node itself. Later calls go to the first child, else the
        /// next sibling, else climb ancestors below RootNode until one has a next sibling; e.g. for
        /// root R with children A (with child A1) and B, the order is R, A, A1, B. When the walk
        /// ends, Node becomes null and further calls return false.
        /// </summary>
        public bool MoveNext()
        {
            if (Node == null)
            {
                return false;
            }
            if (IsFirst)
            {
                IsFirst = false;
                return true;
            }
            if (Node->FirstChild != null)
            {
                Node = Node->FirstChild;
                return true;
            }
            if (Node->Next != null)
            {
                Node = Node->Next;
                return true;
            }
            var n = Node;
            while (n->Parent != null && n->Parent != RootNode)
            {
                n = n->Parent;
                if (n->Next != null)
                {
                    Node = n->Next;
                    return true;
                }
            }
            Node = null;
            return false;
        }
    }

    [Conditional("DEBUG")]
    public void VerifyIntegrity()
    {
        // These checks run only in DEBUG: first and last child must be set together, child ZIndex
        // values must strictly increase, and following Next from FirstChild must end at LastChild.
        if (FirstChild == null != (LastChild == null))
        {
            throw new Exception("First and Last child should be null or non-null at the same time.");
        }
        if (FirstChild != null)
        {
            if (FirstChild->ZIndex > LastChild->ZIndex)
            {
                throw new Exception("First child should have lower ZIndex than last child.");
            }
            ZIndexNode* child;
            for (child = FirstChild; child->Next != null; child = child->Next)
            {
                if (child->Next->ZIndex < child->ZIndex)
                {
                    throw new Exception("ZIndex should be in increasing order.");
                }
                if (child->Next->ZIndex == child->ZIndex)
                {
                    throw new Exception("ZIndex should be unique.");
                }
            }

            if (child != LastChild)
            {
                throw new Exception("Last child should be the last child.");
            }
        }
    }

    public override string ToString()
    {
        return Id.ToString();
    }
}
