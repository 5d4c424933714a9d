// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// DependencyNode / DependencySorter: the metadata indexes declare which indexes they are built from, and are
// registered in an order where every index comes after the ones it depends on.
using System;
using System.Collections.Generic;

namespace Hyena
{
    public class DependencyNode<T>
    {
        public DependencyNode (T value)
        {
            Value = value;
            Dependencies = new List<DependencyNode<T>> ();
        }

        internal T Value { get; private set; }

        // The nodes that must come before this one.
        public ICollection<DependencyNode<T>> Dependencies { get; private set; }
    }

    public static class DependencySorter
    {
        // Topological sort: each value comes after the values of its dependencies (which are included even when not
        // in nodes); otherwise the input order is kept. Throws InvalidOperationException on a dependency cycle.
        public static IEnumerable<T> Sort<T> (IEnumerable<DependencyNode<T>> nodes)
        {
            if (nodes == null) {
                throw new ArgumentNullException ("nodes");
            }

            var sorted = new List<T> ();
            var done = new HashSet<DependencyNode<T>> ();
            var visiting = new HashSet<DependencyNode<T>> ();
            foreach (var node in nodes) {
                Visit (node, sorted, done, visiting);
            }
            return sorted;
        }

        private static void Visit<T> (DependencyNode<T> node, List<T> sorted,
            HashSet<DependencyNode<T>> done, HashSet<DependencyNode<T>> visiting)
        {
            if (node == null || done.Contains (node)) {
                return;
            }
            if (!visiting.Add (node)) {
                throw new InvalidOperationException ("Dependency cycle involving " + node.Value);
            }
            foreach (var dependency in node.Dependencies) {
                Visit (dependency, sorted, done, visiting);
            }
            visiting.Remove (node);
            done.Add (node);
            sorted.Add (node.Value);
        }
    }
}
