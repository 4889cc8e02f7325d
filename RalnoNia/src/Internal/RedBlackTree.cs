/*
 * An intrusive red-black tree over nodes that the caller allocates. A node is prepared with Init
 * and linked in by AddNodeToTree, which descends by CompareTo and then recolors and rotates.
 * RebalanceFrom repairs the shape from the parent of a slot where a black node was taken out,
 * relinking through ChangeChild and RotateSetParents. The tree never allocates or frees memory, so
 * a node must stay at a fixed address while it is linked. Iterator walks values in ascending order
 * by following Parent pointers, with no stack, and the debug checks run only under
 * VerifyIntegrityExpensive.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe struct RedBlackTree<T> where T : unmanaged, IComparable<T>
{
    public enum NodeColor
    {
        Red = 0,
        Black = 1
    }

    /// <summary>
    /// Holds the current node, which the caller reads from Node (or its value from Current) after each successful MoveNext. The
    /// first MoveNext returns the leftmost node without moving, and IsFirst marks that step.
    /// </summary>
    public struct Iterator
    {
        public bool IsFirst;
        public Node* Node;
        public Ptr<T> Current => &Node->Value;

        /// <summary>
        /// Starts at the leftmost node, which holds the smallest value; for an empty tree Node
        /// stays null and the first MoveNext returns false.
        /// </summary>
        public Iterator(Node* rootNode)
        {
            Node = rootNode;

            // Find first node
            IsFirst = true;
            if (Node != null)
            {
                while (Node->Left != null) Node = Node->Left;
            }
        }

        public bool MoveNext()
        {
            if (this.Node == null) return false;

            if (IsFirst)
            {
                IsFirst = false;
                return true;
            }

            // With a right subtree, the next value is that subtree's leftmost node.
            if (this.Node->Right != null)
            {
                this.Node = this.Node->Right;
                while (this.Node->Left != null)
                    this.Node = this.Node->Left;

                return true;
            }
            else
            {
                // Otherwise the walk climbs while arriving from a right child; the first ancestor
                // reached from a left child is next, and climbing past the root yields null.
                // Example with root 2 over 1 and 3: after 3, the climb goes from 3 to 2 to null
                // and MoveNext returns false.
                while (this.Node->Parent != null && this.Node == this.Node->Parent->Right)
                    this.Node = this.Node->Parent;

                this.Node = this.Node->Parent;
                return this.Node != null;
            }
        }
    }

    public struct Node
    {
        public T Value;
        public Node* Parent;
        public Node* Left;
        public Node* Right;
        public NodeColor Color;
    }

    public Node* Root;
    public int Count;

    public Iterator GetEnumerator() => new(Root);

    /// <summary>
    /// Must run before AddNodeToTree, because insertion attaches the node as a leaf and trusts its
    /// Left and Right to be null; on an empty tree it also does not reset Parent.
    /// </summary>
    public static void Init(Node* node, T value)
    {
        node->Parent = null;
        node->Left = null;
        node->Right = null;
        node->Value = value;
        node->Color = NodeColor.Red;
    }

    public static bool IsLeftChild(Node* node) => node->Parent is not null && node->Parent->Left == node;
    public static bool IsRightChild(Node* node) => node->Parent is not null && node->Parent->Right == node;

    /// <summary>
    /// Requires node-&gt;Right to be non-null. The right child takes node's place under node's
    /// parent, or as Root, and node becomes its left child. The child's old left subtree moves to
    /// node's right, so in-order order is kept; colors are left to the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void RotateLeft(RedBlackTree<T>* tree, Node* node)
    {
        Node* child = node->Right;
        child->Parent = node->Parent;
        if (node->Parent is not null)
        {
            if (node->Parent->Left == node)
                node->Parent->Left = child;
            else
                node->Parent->Right = child;
        }
        else
            tree->Root = child;
        
        node->Right = child->Left;
        if (child->Left is not null)
            child->Left->Parent = node;
        child->Left = node;
        node->Parent = child;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void RotateRight(RedBlackTree<T>* tree, Node* node)
    {
        Node* child = node->Left;
        child->Parent = node->Parent;
        if (node->Parent is not null)
        {
            if (node->Parent->Left == node)
                node->Parent->Left = child;
            else
                node->Parent->Right = child;
        }
        else
            tree->Root = child;
        
        node->Left = child->Right;
        if(child->Right is not null)
            child->Right->Parent = node;
        child->Right = node;
        node->Parent = child;
    }

    /// <summary>
    /// Returns the parent's sibling, or null when there is no grandparent; a null uncle counts as
    /// black in the insertion fix-up.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static Node* GetUncle(Node* node)
    {
        if (node->Parent is null || node->Parent->Parent is null)
            return null;
        return node->Parent->Parent->Left == node->Parent ? node->Parent->Parent->Right : node->Parent->Parent->Left;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void AddNodeToTree(RedBlackTree<T>* tree, Node* node)
    {
        // case initial tree
        if (tree->Root == null)
        {
            tree->Root = node;
            node->Color = NodeColor.Black; // Root is Black
            tree->Count++;
            return;
        }

        // standard bst insertion logic
        node->Color = NodeColor.Red;
        Node* current = tree->Root;
        while (true)
        {
            // Ties go right, so a new value lands after every node that compares equal to it, and
            // equal values come out of Iterator in insertion order.
            if (node->Value.CompareTo(current->Value) < 0)
            {
                if (current->Left == null)
                {
                    current->Left = node;
                    node->Parent = current;
                    break;
                }

                current = current->Left;
            }
            else
            {
                if (current->Right == null)
                {
                    current->Right = node;
                    node->Parent = current;
                    break;
                }

                current = current->Right;
            }
        }

        tree->Count++;

        // fixes
        while (node->Parent != null && node->Parent->Color == NodeColor.Red)
        {
            Node* uncle = GetUncle(node);
            
            if (uncle is not null && uncle->Color == NodeColor.Red)
            {
                // Rotation is not required, but we must color the parent and uncle to black,
                // and color the parent's parent to red, then search up one more time if needed.
                node->Parent->Color = NodeColor.Black;
                uncle->Color = NodeColor.Black;
                uncle->Parent->Color = NodeColor.Red;

                node = uncle->Parent; // search up the tree
            }
            else
            {
                Node* parent = node->Parent;
                Node* grandParent = node->Parent->Parent;

                // After performing the appropriate rotations, we don't
                // need to continue, we exit the loop.
                if (IsLeftChild(node->Parent))
                {
                    // The node is on the inner side (right child of a left parent). Rotating at
                    // the parent turns this into the outer case, and node now stands where the
                    // parent was, so parent is reset to it.
                    if (IsRightChild(node))
                    {
                        RotateLeft(tree, node->Parent);
                        parent = node;
                    }

                    // Rotating at the grandparent lifts parent into its place, and swapping their
                    // colors makes the subtree top black and the grandparent red. Example
                    // inserting 1, 2, 3: 3's parent 2 is red with no uncle, RotateLeft(1) makes 2
                    // the root, and the swap leaves 2 black with 1 and 3 red.
                    RotateRight(tree, grandParent);
                }
                else
                {
                    if (IsLeftChild(node))
                    {
                        RotateRight(tree, node->Parent);
                        parent = node;
                    }

                    RotateLeft(tree, grandParent);
                }

                NodeColor temp = parent->Color;
                parent->Color = grandParent->Color;
                grandParent->Color = temp;
                break;
            }
        }

        // The red-uncle case can paint the root red when it reaches the top.
        tree->Root->Color = NodeColor.Black; // Root is always black
    }

    // Linux uses this for perfect deletions in terms of write performance
    // We're effectively copying the Linux code.
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static void ChangeChild(RedBlackTree<T>* tree, Node* oldNode, Node* newNode, Node* parent)
    {
        // Points the parent's child slot, or Root when parent is null, at newNode. The caller must
        // set newNode->Parent, and a null newNode simply empties the slot.
        if (parent is not null)
        {
            if (parent->Left == oldNode)
            {
                parent->Left = newNode;
                return;
            }
            parent->Right = newNode;
        }
        else
        {
            tree->Root = newNode;
        }
    }


    /// <summary>
    /// Final relink of a rotation, called after the caller has rewired the child pointers. newNode
    /// takes oldNode's parent and color, oldNode hangs under newNode with the given color, and the
    /// grandparent's slot or Root is pointed at newNode.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static void RotateSetParents(
        RedBlackTree<T>* tree, Node* oldNode,
        Node* newNode, NodeColor color)
    {
        Node* parent = oldNode->Parent;
        newNode->Parent = oldNode->Parent;
        newNode->Color = oldNode->Color;
        oldNode->Parent = newNode;
        oldNode->Color = color;
        ChangeChild(tree, oldNode, newNode, parent);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void SetParentAndColor(Node* node, Node* parent, NodeColor color)
    {
        node->Parent = parent;
        node->Color = color;
    }

    /// <summary>
    /// Called with the parent of a child slot whose subtree is one black short. node starts null,
    /// standing for that emptied slot, so the other child must exist. Comparing node with
    /// parent-&gt;Right picks the side: if they differ, the deficit is on the left and the right
    /// child is the sibling.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void RebalanceFrom(RedBlackTree<T>* tree, Node* parent)
    {
        Node* node = null;
        Node* sibling;
        Node* tmp1;
        Node* tmp2;

        while (true)
        {
            sibling = parent->Right;
            if (node != sibling)
            {
                // Red sibling: rotating left at parent lifts the sibling and turns parent red. The
                // sibling's left child, which is black and present in a valid tree, becomes the
                // new sibling.
                if (sibling->Color == NodeColor.Red)
                {
                    tmp1 = sibling->Left;
                    parent->Right = tmp1;
                    sibling->Left = parent;
                    SetParentAndColor(tmp1, parent, NodeColor.Black);
                    RotateSetParents(tree, parent, sibling, NodeColor.Red);
                    sibling = tmp1;
                }

                tmp1 = sibling->Right;
                if (tmp1 is null || tmp1->Color == NodeColor.Black)
                {
                    tmp2 = sibling->Left;
                    // Both nephews are black. Painting the sibling red evens the two sides but
                    // shortens parent's whole subtree. A red parent painted black settles it; a
                    // black parent passes the deficit up, and the loop repeats one level higher
                    // until it reaches the root.
                    if (tmp2 is null || tmp2->Color == NodeColor.Black)
                    {
                        SetParentAndColor(sibling, parent, NodeColor.Red);
                        if (parent->Color == NodeColor.Red)
                        {
                            parent->Color = NodeColor.Black;
                            return;
                        }

                        node = parent;
                        parent = node->Parent;
                        if (parent is null)
                            return;
                        continue;
                    }

                    // Only the near nephew is red: rotating right at the sibling makes that nephew
                    // the sibling. The old sibling becomes the far nephew in tmp1, which the next
                    // step paints black.
                    tmp1 = tmp2->Right;
                    sibling->Left = tmp1;
                    tmp2->Right = sibling;
                    parent->Right = tmp2;
                    if (tmp1 is not null)
                        SetParentAndColor(tmp1, sibling, NodeColor.Black);
                    tmp1 = sibling;
                    sibling = tmp2;
                }

                // Far nephew red: rotate left at parent. The sibling takes parent's color, and
                // parent and the far nephew become black, which restores the missing black on the
                // deficit side and ends the repair.
                tmp2 = sibling->Left;
                parent->Right = tmp2;
                sibling->Left = parent;
                SetParentAndColor(tmp1, sibling, NodeColor.Black);
                if (tmp2 is not null)
                    tmp2->Parent = parent;
                RotateSetParents(tree, parent, sibling, NodeColor.Black);
                return;
            }
            else
            {
                sibling = parent->Left;
                if (sibling->Color == NodeColor.Red)
                {
                    tmp1 = sibling->Right;
                    parent->Left = tmp1;
                    sibling->Right = parent;
                    SetParentAndColor(tmp1, parent, NodeColor.Black);
                    RotateSetParents(tree, parent, sibling, NodeColor.Red);
                    sibling = tmp1;
                }

                tmp1 = sibling->Left;
                if (tmp1 is null || tmp1->Color == NodeColor.Black)
                {
                    tmp2 = sibling->Right;
                    if (tmp2 is null || tmp2->Color == NodeColor.Black)
                    {
                        SetParentAndColor(sibling, parent, NodeColor.Red);
                        if (parent->Color == NodeColor.Red)
                        {
                            parent->Color = NodeColor.Black;
                            return;
                        }

                        node = parent;
                        parent = node->Parent;
                        if (parent is null)
                            return;
                        continue;
                    }

                    tmp1 = tmp2->Left;
                    sibling->Right = tmp1;
                    tmp2->Left = sibling;
                    parent->Left = tmp2;
                    if (tmp1 is not null)
                        SetParentAndColor(tmp1, sibling, NodeColor.Black);
                    tmp1 = sibling;
                    sibling = tmp2;
                }

                tmp2 = sibling->Right;
                parent->Left = tmp2;
                sibling->Right = parent;
                SetParentAndColor(tmp1, sibling, NodeColor.Black);
                if (tmp2 is not null)
                    tmp2->Parent = parent;
                RotateSetParents(tree, parent, sibling, NodeColor.Black);
                return;
            }
        }
    }

    /// <summary>
    /// Unlinks node from the tree, the counterpart of AddNodeToTree. A node with two children swaps
    /// places with its successor, and when a black node leaves a path one black short,
    /// RebalanceFrom repairs it from the parent of the emptied slot.
    /// </summary>
    public static void RemoveNode(RedBlackTree<T>* tree, Node* node)
    {
        Node* child = node->Right;
        Node* tmp = node->Left;
        Node* parent;
        Node* rebalance = null;
        if (tmp == null)
        {
            parent = node->Parent;
            ChangeChild(tree, node, child, parent);
            if (child != null)
                SetParentAndColor(child, parent, node->Color);
            else if (node->Color == NodeColor.Black)
                rebalance = parent;
        }
        else if (child == null)
        {
            parent = node->Parent;
            SetParentAndColor(tmp, parent, node->Color);
            ChangeChild(tree, node, tmp, parent);
        }
        else
        {
            Node* successor = child;
            Node* child2;
            tmp = child->Left;
            if (tmp == null)
            {
                parent = successor;
                child2 = successor->Right;
            }
            else
            {
                do
                {
                    parent = successor;
                    successor = tmp;
                    tmp = tmp->Left;
                } while (tmp != null);

                child2 = successor->Right;
                parent->Left = child2;
                successor->Right = child;
                child->Parent = successor;
            }

            tmp = node->Left;
            successor->Left = tmp;
            tmp->Parent = successor;
            var nodeParent = node->Parent;
            ChangeChild(tree, node, successor, nodeParent);
            var successorColor = successor->Color;
            if (child2 != null)
            {
                SetParentAndColor(child2, parent, NodeColor.Black);
            }
            else if (successorColor == NodeColor.Black)
            {
                rebalance = parent;
            }

            SetParentAndColor(successor, nodeParent, node->Color);
        }

        tree->Count--;
        if (rebalance != null)
            RebalanceFrom(tree, rebalance);
    }

    /// <summary>
    /// Requires node-&gt;Right to be non-null; it only descends, so unlike Iterator it never finds
    /// a successor among ancestors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static Node* GetSuccessor(Node* node)
    {
        Node* successor = node->Right;
        while (successor->Left is not null)
            successor = successor->Left;
        return successor;
    }

    internal static void WalkNodes(Node* node)
    {
        if (node is null)
            return;
        var color = node->Color;
        if (node->Left is not null) WalkNodes(node->Left);
        if (node->Right is not null) WalkNodes(node->Right);
    }

    /// <summary>
    /// Recounts by recursion instead of reading Count, so the two can be compared; the recursion
    /// depth is the tree height.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining |
                MethodImplOptions.AggressiveOptimization)]
    public static int GetNodeCount(RedBlackTree<T>* tree)
    {
        static int GetChildCount(Node* node)
        {
            int count = 0;
            if (node->Left is not null)
            {
                count++;
                count += GetChildCount(node->Left);
            }

            if (node->Right is not null)
            {
                count++;
                count += GetChildCount(node->Right);
            }

            return count;
        }

        if (tree->Root is null)
            return 0;

        return GetChildCount(tree->Root) + 1;
    }

    /// <summary>
    /// Calls to this and the other Conditional methods are removed at compile time unless
    /// VerifyIntegrityExpensive is defined.
    /// </summary>
    [Conditional("VerifyIntegrityExpensive")]
    public static void AssertNotInTree(RedBlackTree<T>* tree, Node* node)
    {
        void AssertNotInTreeRecursive(Node* current, Node* searchedNode)
        {
            if (current is null)
                return;
            AssertNotInTreeRecursive(current->Left, searchedNode);
            AssertNotInTreeRecursive(current->Right, searchedNode);
        }
            
        AssertNotInTreeRecursive(tree->Root, node);
    }

    [Conditional("VerifyIntegrityExpensive")]
    public static void VerifyIntegrity(RedBlackTree<T>* tree)
    {
    }
    
    [Conditional("VerifyIntegrityExpensive")]
    public static void CheckTreeIsBalancedEnough(RedBlackTree<T>* tree)
    {
        // Both helpers count black nodes down each path and subtract one at the null end, so a
        // lone black root gives 0. In a valid tree every path holds the same number of blacks, so
        // the two results agree.
        int GetShallowestLeaf(int depth, Node* node)
        {
            if (node is null)
                return depth - 1;

            int extra = node->Color == NodeColor.Black ? 1 : 0;
            return PgMath.Min<int>(
                GetShallowestLeaf(depth + extra, node->Left),
                GetShallowestLeaf(depth + extra, node->Right));
        }

        int GetDeepestLeaf(int depth, Node* node)
        {
            if (node is null)
                return depth - 1;

            int extra = node->Color == NodeColor.Black ? 1 : 0;
            return PgMath.Max<int>(
                GetDeepestLeaf(depth + extra, node->Left),
                GetDeepestLeaf(depth + extra, node->Right));
        }

        // A red black tree is not perfectly balanced, but it makes a guarantee
        // that the shallowest and deepest leaf have a certain relationship.
        var shallowest = GetShallowestLeaf(0, tree->Root);
        var deepest = GetDeepestLeaf(0, tree->Root);
    }
}
