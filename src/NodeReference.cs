/*
 * Value type naming one node by its graph and its index, with equality, hashing and operators that
 * compare both parts.
 */
using System;
using RoR2.Navigation;

namespace RoRGauntlet
{
    public struct NodeReference : IEquatable<NodeReference>
    {
        public NodeGraph NodeGraph;

        public NodeGraph.NodeIndex NodeIndex;

        public NodeReference(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex)
        {
            NodeGraph = nodeGraph;
            NodeIndex = nodeIndex;
        }


        public override readonly bool Equals(object obj)
        {
            return obj is NodeReference nodeReference && Equals(nodeReference);
        }

        public readonly bool Equals(NodeReference other)
        {
            // NodeGraph == uses UnityEngine.Object equality, so a destroyed graph compares equal
            // to null.
            return NodeGraph == other.NodeGraph && NodeIndex == other.NodeIndex;
        }

        public override readonly int GetHashCode()
        {
            // The hash uses the same two parts as Equals, so equal references hash alike.
            return HashCode.Combine(NodeGraph, NodeIndex);
        }

        public override readonly string ToString()
        {
            // A null or destroyed graph prints an empty name, for example ": 12" for index 12.
            return $"{(NodeGraph ? NodeGraph.name : string.Empty)}: {NodeIndex.nodeIndex}";
        }

        public static bool operator ==(NodeReference left, NodeReference right) => left.Equals(right);

        public static bool operator !=(NodeReference left, NodeReference right) => !(left == right);
    }
}
