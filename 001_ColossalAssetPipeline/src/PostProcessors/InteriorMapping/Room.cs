using System.Collections.Generic;
using Colossal.Logging;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    // Represents a group of windows geometry in a unique direction
    public class Room
    {
        // The (N)orth-(S)outh-(E)ast-(W)est and (S)ingletons (unique lonesome groups) direction flags used for RoomFacing
        public enum RoomFacing
        {
            North = 1,
            South = 2,
            East  = 4,
            West  = 8,
            Singletons = 16
        };
        
        public int Floor;
        public int RoomID;
        public int Facing; // Contains the room facing flag

        public int RoomIndex;
        public UnityEngine.Bounds Bounds;

        /// <summary>
        /// Keys are RoomFacing flags; each key holds the windows added in that direction.
        /// </summary>
        public Dictionary<int, List<Window>> WindowMap; // Contains all windows of the building, sorted by direction flag

        // Creates an empty Room
        public Room()
        {
            this.Floor = 0;
            // -1 marks a room with no owning group yet.
            this.RoomID = -1;
            this.Facing = 0;
            this.WindowMap = new Dictionary<int, List<Window>>();
        }

        // Creates a room with a base window geometry
        public Room(Window window, List<Floor> floors)
        {
            this.Floor = window.floor;
            this.RoomID = window.room;
            this.Facing = 0;
            this.WindowMap = new Dictionary<int, List<Window>>();

            AddWindow(window, floors);
        }

        public void AddWindow(Window window, List<Floor> floors)
        {
            // window.floor must be a valid index into floors.
            var floorBounds = floors[window.floor];

            // 0.7072 is just above cos 45 degrees, so a normal lying exactly on a diagonal matches
            // no axis and becomes a singleton.
            if (Vector3.Dot(Vector3.forward, window.normal) > 0.7072f) // North. 45 degrees tolerance on each side
            {
                AddWindow(window, (int)RoomFacing.North, floorBounds);
            }
            else if (Vector3.Dot(-Vector3.forward, window.normal) > 0.7072f) // South. 45 degrees tolerance on each side
            {
                AddWindow(window, (int)RoomFacing.South, floorBounds);
            }
            else if (Vector3.Dot(Vector3.right, window.normal) > 0.7072f) // East. 45 degrees tolerance on each side
            {
                AddWindow(window, (int)RoomFacing.East, floorBounds);
            }
            else if (Vector3.Dot(-Vector3.right, window.normal) > 0.7072f) // West. 45 degrees tolerance on each side
            {
                AddWindow(window, (int)RoomFacing.West, floorBounds);
            }
            else // Singletons
            {
                AddWindow(window, (int)RoomFacing.Singletons, floorBounds);
            }
        }

        void AddWindow(Window window, int key, Floor floor)
        {
            // Facing is a bitmask, so the list for a key is created only the first time that
            // direction appears.
            int newFacing = this.Facing | key;
            
            // We have not added a base geometry yet (Facing is empty)
            // Or we need to modify the geometry by adding a facing (because EWSN is Plus-shaped)
            if (newFacing != this.Facing)
            {
                // Geometry addition:
                if (this.Facing == 0)
                {
                    // Add base geometry 
                    Bounds = new UnityEngine.Bounds();
                    // The first window sets the room to the full floor height and pads x and z by
                    // 0.05.
                    Bounds.min = new Vector3(window.bounds.min.x - 0.05f, floor.bounds.min.y, window.bounds.min.z - 0.05f);
                    Bounds.max = new Vector3(window.bounds.max.x + 0.05f, floor.bounds.max.y, window.bounds.max.z + 0.05f);
                }
                
                // Set new direction
                this.Facing = newFacing;
                this.WindowMap[key] = new List<Window>();
            }
            
            // Add the window and its geometry
            this.WindowMap[key].Add(window);
            // Later windows grow the room by the same 0.05 horizontal padding; y comes from the
            // windows themselves.
            this.Bounds.Encapsulate(window.bounds.min - new Vector3(0.05f, 0, 0.05f));
            this.Bounds.Encapsulate(window.bounds.max + new Vector3(0.05f, 0, 0.05f));
        }

        public bool Merge(Room room, float distance, List<Floor> floors)
        {
            // Do not merge Rooms on different floors or not sharing the same building
            if (room.Floor != this.Floor || room.RoomID != this.RoomID)
                return false;
            
            // Rooms merge when they overlap or lie within distance of each other; the other room's
            // map is emptied, and it is left for the caller to drop.
            if (this.Bounds.Intersects(room.Bounds) || Utils.ClosestDistance(this.Bounds, room.Bounds) <= distance)
            {
                foreach (var kvPair in room.WindowMap)
                {
                    foreach (var window in kvPair.Value)
                    {
                        this.AddWindow(window, kvPair.Key, floors[window.floor]);
                    }
                }
                
                room.WindowMap.Clear();
                return true;
            }

            return false;
        }
    }
}
