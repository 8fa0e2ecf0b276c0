/*
 * Holds one mesh triangle's bounding box and the offset of its first index, plus a neighbour set
 * that AddNeighbour keeps symmetric. The added flag is only stored and read by other code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    public class Triangle
    {
        public Bounds bounds { get; private set; }
        public int startIndex { get; private set; }
        public bool added { get; set; }

        private HashSet<Triangle> m_Neighbours;

        /// <summary>
        /// The three indices at startIndex, startIndex+1 and startIndex+2 pick the corners;
        /// centering the box on the first corner gives a zero-size box that the next two corners
        /// grow.
        /// </summary>
        public Triangle(int startIndex, ReadOnlySpan<int> indices, ReadOnlySpan<float3> vertices)
        {
            m_Neighbours = new HashSet<Triangle>();

            this.startIndex = startIndex;
            
            Bounds bounds;
            bounds = new Bounds();
            bounds.center = vertices[indices[startIndex + 0]];
            bounds.Encapsulate(vertices[indices[startIndex + 1]]);
            bounds.Encapsulate(vertices[indices[startIndex + 2]]);
            
            this.bounds = bounds;
        }

        /// <summary>
        /// Links both triangles in one call, so a.AddNeighbour(b) also makes a a neighbour of b;
        /// repeated calls change nothing because the sets reject duplicates.
        /// </summary>
        public void AddNeighbour(Triangle tri)
        {
            if (!m_Neighbours.Contains(tri))
            {
                m_Neighbours.Add(tri);
                
                if (!tri.m_Neighbours.Contains(this))
                {
                    tri.m_Neighbours.Add(this);
                }
            }
        }

        /// <summary>
        /// Yields lazily over the live set, so adding neighbours while enumerating invalidates the
        /// HashSet enumerator.
        /// </summary>
        public IEnumerable<Triangle> neighbours
        {
            get
            {
                foreach (var n in m_Neighbours)
                {
                    yield return n;
                }
            }
        }
    }
}
