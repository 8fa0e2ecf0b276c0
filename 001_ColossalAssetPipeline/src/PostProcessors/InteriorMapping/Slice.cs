using System;
using System.Collections.Generic;
using System.Linq;
using Colossal.Logging;
using Colossal.Mathematics;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    // Represents the smallest and simplest aggregate of the windows of a building. Slices are units of
    // aggregation when computing floors, we aggregate them based on their attributes and constraints.
    internal class Slice : IComparable
    {
        // Lowest point the slice can theoretically reach. Slices merge with the closest ones considering these bounds.
        public float MinY;
        // Highest point the slice can theoretically reach. Slices merge with the closest ones considering these bounds.
        public float MaxY;
        // Buffer attribute to estimate the lowest floor based on the max capacity of the slice.
        public float BufferMaxY;
        // Buffer attribute to estimate the highest floor based on the max capacity of the slice.
        public float BufferMinY;
        // Dimension of the slice. Will expand if windows less than max capacity are added.
        public Bounds Bounds;
        // List of windows contained in the slice.
        public List<Window> Windows;

        // Height of the slice based on current window dimensions.
        public float Height =>
            MaxY - MinY;
        
        // Estimates the lowest floor the slice belongs to.
        public float EstimatedFloorMin =>
            MinY - BufferMinY;
        
        // Estimates the highest floor the slice belongs to.
        public float EstimatedFloorMax =>
            MaxY + BufferMaxY;
        
        // Floor height based on the window height and buffers. It assumes that the slice belongs to a single floor.
        public Bounds FloorBounds =>
            new UnityEngine.Bounds
            {
                min = this.Bounds.min - new Vector3(0, BufferMinY, 0),
                max = this.Bounds.max + new Vector3(0, BufferMaxY, 0)
            };

        /// <summary>
        /// A slice starts as a single window, with its bounds and height range taken from that
        /// window.
        /// </summary>
        public Slice(Window window)
        {
            this.Bounds = window.bounds;
            this.MinY = window.bounds.min.y;
            this.MaxY = window.bounds.max.y;
            
            this.Windows = new List<Window>();
            this.Windows.Add(window);
            this.CalculateBufferHeight();
        }

        /// <summary>
        /// Adds the headroom needed to reach a 2.5 storey, split by window height; for a height of
        /// 1.2 it gives max 0.52 and min 0.78. The result is never below eplison.
        /// </summary>
        private void CalculateBufferHeight(float eplison = 0.05f)
        {
            if (this.Height > 1.75f) // heavy buffer for tall windows
            {
                BufferMaxY = Mathf.Max(eplison, ((2.5f - this.Height) / 2f));
                BufferMinY = Mathf.Max(eplison, ((2.5f - this.Height) / 2f));
            }
            else if (this.Height > 1.0f) // medium buffer for medium windows
            {
                BufferMaxY = Mathf.Max(eplison, ((2.5f - this.Height) * (2.0f / 5.0f)));
                BufferMinY = Mathf.Max(eplison, ((2.5f - this.Height) * (3.0f / 5.0f)));
            }
            else
            {   // less buffer for small windows
                BufferMaxY = Mathf.Max(eplison, ((2.5f - this.Height) / 5f));
                BufferMinY = Mathf.Max(eplison, ((2.5f - this.Height) * 4f / 5f));
            }
        }

        // Merges the two slices if their windows fit within the same floor.
        // For assets where there is not always a window above another.
        public bool ConservativeMerge(Slice slice, float floorHeight)
        {
            // Slices whose vertical ranges do not overlap are never merged conservatively.
            if (this.MaxY < slice.MinY || this.MinY > slice.MaxY)
            {
                return false;
            }
            else
            {
                float newMaxY = Mathf.Max(this.MaxY, slice.MaxY);
                float newMinY = Mathf.Min(this.MinY, slice.MinY);
                
                float addedHeight = newMaxY - newMinY;

                // Do not merge if the windows' height will result to a single floor that will not fit inside floorHeight
                if (addedHeight > this.Height && addedHeight > floorHeight) 
                {
                    return false;
                }
                else
                {
                    // Check if we are too far from the target slice
                    if (!Bounds.Intersects(slice.Bounds) && Utils.ClosestDistance(Bounds, slice.Bounds) > 3.0f /*Max sill distance*/)
                    {
                        return false;
                    }

                    this.MaxY = newMaxY;
                    this.MinY = newMinY;

                    foreach (var window in slice.Windows)
                    {
                        this.Bounds.Encapsulate(window.bounds);
                        this.Windows.Add(window);
                    }
                    // The source slice is emptied, so Merge refuses it from then on.
                    slice.Windows.Clear();
                    this.CalculateBufferHeight();
                    
                    return true;
                }
            }
        }
        
        // Merges the slice if their windows fit within the same floor. 
        // A slice will merge with another slice within its floor range (EstimatedFloorMin <=> EstimatedFloorMax)
        public bool Merge(Slice slice, float floorHeight)
        {
            // One of the slices is completely empty
            if (this.Windows.Count == 0 || slice.Windows.Count == 0)
            {
                return false;
            }
            else 
            {
                
                // Uses the buffered floor estimates, so this is looser than ConservativeMerge.
                if (this.EstimatedFloorMax < slice.EstimatedFloorMin || this.EstimatedFloorMin > slice.EstimatedFloorMax)
                {
                    return false;
                }
                else
                {
                    float newMaxY = Mathf.Max(this.MaxY, slice.MaxY);
                    float newMinY = Mathf.Min(this.MinY, slice.MinY);
                    
                    float addedHeight = newMaxY - newMinY;

                    // Do not merge if the windows' height will result to a single floor that will not fit inside floorHeight
                    if (addedHeight > this.Height && addedHeight > floorHeight) 
                    {
                        return false;
                    }
                    else
                    {
                        this.MaxY = newMaxY;
                        this.MinY = newMinY;

                        foreach (var window in slice.Windows)
                        {
                            this.Bounds.Encapsulate(window.bounds);
                            this.Windows.Add(window);
                        }
                        slice.Windows.Clear();
                        // Zero epsilon lets a slice already 2.5 tall get no buffer.
                        this.CalculateBufferHeight(0.0f);
                    }
                }

                return true;
            }
        }
        
        /// <summary>
        /// Sorts by the lowest window edge, ascending.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            
            Slice otherSlice = obj as Slice;
            if (otherSlice != null)
                return this.MinY.CompareTo(otherSlice.MinY);
            else
                throw new ArgumentException("Object is not a Slice");
        }
    }

    // Represents a weighted slice comparision, allowing for better ordering of the merge order.
    // The weight is computed by the distance between two slices.
    internal class ScoredSlice : IComparable
    {
        public Slice Target; // Slice we are trying to add to
        public Slice Source; // Slice we are adding
        
        private float Distance;

        public bool Within(float distance)
        {
            // True when the slice's score is at most the given threshold.
            return distance >= this.Distance;
        }
        
        public ScoredSlice(Slice current, Slice source)
        {
            this.Target = current;
            this.Source = source;

            float totalDistance = Utils.ClosestDistance(current.Bounds, source.Bounds);

            this.Distance = 0.0f;

            // Close slices score only by vertical gap; ones that overlap vertically score zero.
            if (totalDistance < 5.0f) // Prevents overlaps when slices are under a sill distance.
            {
                // If current slice is under, compute distance from current.Max.y to source.min.y
                if (current.Bounds.max.y < source.Bounds.min.y)
                {
                    this.Distance =  source.Bounds.min.y - current.Bounds.max.y;
                }
                // If current slice is over, compute distance from current.Min.y to source.max.y
                else if (current.Bounds.min.y > source.Bounds.max.y)
                {
                    this.Distance =current.Bounds.min.y - source.Bounds.max.y;
                }
            }
            else
            {
                // Distant slices score by their full closest distance.
                this.Distance = totalDistance;
            }
        }

        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            
            ScoredSlice otherScoredSlice = obj as ScoredSlice;
            if (otherScoredSlice != null)
                return this.Distance.CompareTo(otherScoredSlice.Distance); // Compare Distance
            else
                throw new ArgumentException("Object is not a ScoredSlice");
        }
    }
}
