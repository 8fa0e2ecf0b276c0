using System.Collections.Generic;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    /// <summary>
    /// A connected group of triangles: every triangle reachable through neighbour links from the
    /// first one added.
    /// </summary>
    public class Island
    {
        private List<Triangle> m_Triangles = new List<Triangle>();

        public IReadOnlyList<Triangle> triangles => m_Triangles;

        /// <summary>
        /// The triangle the island was grown from.
        /// </summary>
        public Triangle first => m_Triangles[0];

        /// <summary>
        /// Adds the triangle and, through the neighbour links, every triangle connected to it that
        /// no island holds yet, marking each as added. The walk keeps its own stack, so large
        /// connected meshes do not exhaust the call stack.
        /// </summary>
        public void RecursiveAdd(Triangle triangle)
        {
            if (triangle.added)
            {
                return;
            }

            var pending = new Stack<Triangle>();
            triangle.added = true;
            pending.Push(triangle);

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                m_Triangles.Add(current);

                foreach (var neighbour in current.neighbours)
                {
                    if (!neighbour.added)
                    {
                        neighbour.added = true;
                        pending.Push(neighbour);
                    }
                }
            }
        }
    }
}
