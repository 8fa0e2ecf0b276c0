/*
 * Bakes a vegetation wind hierarchy into mesh data. The asset's first LOD is split into connected
 * pieces, and each piece is classified as trunk, branch or leaf from the vertex color green
 * channel. Touching pieces of the same class are merged, each branch and leaf gets a pivot and
 * forward axis relative to its parent, and these are packed bitwise into three floats written to
 * UV3 on every vertex. MeshComponent holds each piece's re-indexed vertices, bounds and parent
 * links, and WindBakingPostProcessor runs the phases in order: decompose, link, pivot search,
 * write back, flatten. The pivot lists are kept in a WindPivotHelper that a debug component
 * receives when debug output is produced.
 */
using System;
using Unity.Collections;
using static Unity.Mathematics.math;
using Unity.Mathematics;
using UnityEngine.Assertions;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Linq;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using ColossalJSON = Colossal.Json.Extensions;

namespace Colossal.AssetPipeline.PostProcessors.Wind
{
    /// <summary>
    /// One connected piece of a source submesh, holding its own re-indexed copy of the vertices
    /// plus the classification, bounds and pivot data found for it during baking.
    /// </summary>
    internal class MeshComponent
    {
        /// <summary>
        /// Shared across every instance, so ids grow in creation order over all bakes; the
        /// FindLinked methods sort by id to get a stable order.
        /// </summary>
        private static int s_NextId;
        public enum Kind
        {
            Trunk,
            Branch,
            Leaf,
            Blade,
        }

        public int id;
        public Kind kind;
        /// <summary>
        /// For trunks and leaves this is 0. For branches it is the green value from 1 to 254, so
        /// only pieces with equal values are merged together.
        /// </summary>
        public int kindIndex;
        /// <summary>
        /// Null when the surface has no "_WindFlutterMap" baking texture; hasFlutterDistance
        /// mirrors that.
        /// </summary>
        public TextureImporter.Texture flutterMap;
        public bool hasFlutterDistance;

        public MeshCollector collector;
        public List<MeshComponent> links;
        /// <summary>
        /// Maps a source vertex index to this component's local index, so a vertex shared by
        /// several triangles is copied only once.
        /// </summary>
        public Dictionary<int, int> remap;
        /// <summary>
        /// Only valid once the first triangle has been collected, because Collect restarts the box
        /// at that point.
        /// </summary>
        public Bounds bounds;

        /// <summary>
        /// Set during pivot search: the nearest trunk for a branch, and the nearest branch or trunk
        /// for a leaf.
        /// </summary>
        public MeshComponent parent;
        /// <summary>
        /// A vertex of this component, the one closest to the parent; forward is a unit vector from
        /// it toward the far end, and fwdLen is that distance.
        /// </summary>
        public Vector3 pivot;
        public Vector3 forward;
        public float fwdLen;

        public Surface surface;

        public MeshComponent(Surface surface)
        {
            id = ++s_NextId;
            this.surface = surface;
            flutterMap = surface.GetBakingTexture("_WindFlutterMap");
            hasFlutterDistance = flutterMap != null;
            collector = new MeshCollector();
            links = new List<MeshComponent>();
            remap = new Dictionary<int, int>();
        }

        /// <summary>
        /// Local indices are handed out as remap.Count, so they are dense and follow first
        /// appearance, matching the order attributes are pushed. Example: triangle (10, 11, 12)
        /// becomes (0, 1, 2); a later triangle (11, 12, 13) becomes (1, 2, 3) and pushes only
        /// vertex 13.
        /// </summary>
        public void Collect(int i0, int i1, int i2, MeshData srcMesh, Matrix4x4 xform)
        {
            int remappedI0 = 0, remappedI1, remappedI2;
            if (!remap.TryGetValue(i0, out remappedI0))
            {
                remappedI0 = remap[i0] = remap.Count;
                collector.PushPosition(srcMesh.GetPosition(i0), xform);
                collector.PushNormal  (srcMesh.GetNormal  (i0), xform);
                collector.PushTangent (srcMesh.GetTangent (i0), xform);

                var uv0 = srcMesh.GetUV0(i0);
                // No color is pushed for any vertex when the source has no colors, so the color
                // stream is either complete or absent.
                if (srcMesh.hasColors)
                    collector.PushColor(RemapColor(uv0, srcMesh.GetColor(i0)));

                collector.PushUV0   (uv0);
            }
            collector.PushIndex(remappedI0, 0);

            remappedI1 = 0;
            if (!remap.TryGetValue(i1, out remappedI1))
            {
                remappedI1 = remap[i1] = remap.Count;
                collector.PushPosition(srcMesh.GetPosition(i1), xform);
                collector.PushNormal  (srcMesh.GetNormal  (i1), xform);
                collector.PushTangent (srcMesh.GetTangent (i1), xform);

                var uv0 = srcMesh.GetUV0(i1);
                if (srcMesh.hasColors)
                    collector.PushColor(RemapColor(uv0, srcMesh.GetColor(i1)));

                collector.PushUV0   (uv0);
            }
            collector.PushIndex(remappedI1, 0);

            remappedI2 = 0;
            if (!remap.TryGetValue(i2, out remappedI2))
            {
                remappedI2 = remap[i2] = remap.Count;
                collector.PushPosition(srcMesh.GetPosition(i2), xform);
                collector.PushNormal  (srcMesh.GetNormal  (i2), xform);
                collector.PushTangent (srcMesh.GetTangent (i2), xform);

                var uv0 = srcMesh.GetUV0(i2);
                if (srcMesh.hasColors)
                    collector.PushColor(RemapColor(uv0, srcMesh.GetColor(i2)));

                collector.PushUV0   (uv0);
            }
            collector.PushIndex(remappedI2, 0);

            // Restarts the box at the first vertex once exactly three vertices are held. This
            // drops the default zero-sized box at the origin, which would otherwise be
            // encapsulated.
            if (collector.VertexCount == 3)
                bounds = new Bounds(collector.GetPosition(0), Vector3.zero);

            bounds.Encapsulate(collector.GetPosition(remappedI0));
            bounds.Encapsulate(collector.GetPosition(remappedI1));
            bounds.Encapsulate(collector.GetPosition(remappedI2));
        }

        /// <summary>
        /// Overwrites red with the flutter map's red sampled bilinearly at the vertex UV0, so
        /// FindClosestVertex can later read it as a per-vertex mask.
        /// </summary>
        private Color32 RemapColor(Vector2 uv, Color32 c)
        {
            if (hasFlutterDistance)
            {
                c.r = flutterMap.GetPixelBilinear(uv.x, uv.y).r;
            }
            return c;
        }

        /// <summary>
        /// Acts only right after the component's first triangle, when VertexCount is 3, so it must
        /// be called after Collect. The piece is classified from the green of that triangle's first
        /// vertex; later triangles cannot change it.
        /// </summary>
        public void ClassifyHierarchyFromColor(int i0, MeshData srcMesh)
        {
            if (collector.VertexCount == 3 && srcMesh.hasColors)
            {
                // RGB = (Trunc, Branches, Leaves)
                var gColor = srcMesh.GetColor(i0).g;
                if (gColor == 0)
                {
                    kind = Kind.Trunk;
                    kindIndex = 0; // No sub-features.
                }
                else if (gColor == 255)
                {
                    kind = Kind.Leaf;
                    kindIndex = 0; // No sub-features.
                }
                else
                {
                    kind = Kind.Branch;
                    kindIndex = gColor; // Sub-feature from 1 to 254.
                }
            }
        }

        /// <summary>
        /// Keeps the previous kindIndex for green 0 or 255; kind itself is not touched.
        /// </summary>
        public void ClassifySingleFromColor(int i0, MeshData srcMesh)
        {
            if (collector.VertexCount == 3 && srcMesh.hasColors)
            {
                // RGBA = (random variation 1, random variation 2, ambient occlusion, selective sway)
                var gColor = srcMesh.GetColor(i0).g;
                if (gColor > 0 && gColor < 255)
                    kindIndex = gColor;
            }
        }

        public void Link(MeshComponent other)
        {
            links.Add(other);
        }

        public void Append(MeshComponent other)
        {
            collector.Append(other.collector);
            bounds.Encapsulate(other.bounds);
        }

        /// <summary>
        /// The bounds test is a cheap early out before comparing every vertex pair. eps is compared
        /// against the squared distance, so 0.1 accepts points about 0.316 apart.
        /// </summary>
        public bool HasSharedVertex(MeshComponent other, float eps = 1e-10F)
        {
            if (bounds.Intersects(other.bounds))
            {
                for (int i = 0, n = collector.VertexCount; i < n; ++i)
                {
                    var va = collector.GetPosition(i);
                    for (int j = 0, m = other.collector.VertexCount; j < m; ++j)
                    {
                        var vb = other.collector.GetPosition(j);
                        if (Vector3.SqrMagnitude(va - vb) < eps)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// closestPoint and closestSqrDist carry over between calls. They change only on a strictly
        /// closer pair, and closestPoint is always a vertex of this component. The return value
        /// says whether this call improved them, so a caller looping over candidates ends with the
        /// parent set to the candidate holding the overall nearest vertex.
        /// </summary>
        public bool FindClosestVertex(MeshComponent other, bool allowFlutterMask, bool respectBounds, ref Vector3 closestPoint, ref float closestSqrDist)
        {
            bool found = false;
            if (respectBounds && !bounds.Intersects(other.bounds))
                return found;

            for (int i = 0, n = collector.VertexCount; i < n; ++i)
            {
                var va = collector.GetPosition(i);

                float vaMask = 1.0F;
                // With the mask on, vertices whose red is above zero are skipped when a flutter
                // map exists, so only unmasked vertices can become the pivot.
                if (allowFlutterMask)
                {
                    vaMask = hasFlutterDistance ? collector.GetColorRed(i) / 255.0F : 1.0F;
                    if (hasFlutterDistance && vaMask > 0.0F)
                        continue;
                }

                float weight = 1.0F;
                for (int j = 0, m = other.collector.VertexCount; j < m; ++j)
                {
                    var vb = other.collector.GetPosition(j);
                    var sqrDist = Vector3.SqrMagnitude(va - vb) * weight;
                    if (sqrDist < closestSqrDist)
                    {
                        closestPoint = va;
                        closestSqrDist = sqrDist;
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Starts from the bounds of the lowest-id component and encapsulates this component and
        /// every linked one.
        /// </summary>
        public Bounds FindLinkedBounds()
        {
            var linked = new List<MeshComponent> { this };
            linked.AddRange(links);

            var ordered = linked.OrderBy(l => l.id).ToList();

            Bounds bounds = ordered.First().bounds;
            foreach (var q in ordered)
            {
                bounds.Encapsulate(q.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// The running minima and points are passed by ref, so each collector continues the search
        /// of the previous ones. The result is the value returned by the call for the last
        /// collector in id order.
        /// </summary>
        public Vector3 FindLinkedPivotDist(Vector3 basePos)
        {
            float minWeightedSqrDist0 = float.MaxValue;
            float minWeightedSqrDist1 = float.MaxValue;
            Vector3 minPoint0 = Vector3.zero, minPoint1 = Vector3.zero;

            var linked = new List<MeshCollector> { collector };
            linked.AddRange(links.Select(l => l.collector));

            var ordered = linked.OrderBy(c => c.id).ToList();

            Vector3 pivot = Vector3.zero;
            foreach (var q in ordered)
            {
                pivot = q.FindPivotDist(basePos, 0, q.VertexCount,
                    ref minWeightedSqrDist0, ref minWeightedSqrDist1,
                    ref minPoint0, ref minPoint1);
            }
            return pivot;
        }

        /// <summary>
        /// Same pattern as FindLinkedPivotDist, but the running maxima start at float.MinValue and
        /// the last collector's result is returned.
        /// </summary>
        public Vector3 FindLinkedExtreme(Vector3 pivot, Vector3 forward)
        {
            float minDot0 = float.MinValue;
            float minDot1 = float.MinValue;
            Vector3 minPoint0 = Vector3.zero;
            Vector3 minPoint1 = Vector3.zero;

            var linked = new List<MeshCollector> { collector };
            linked.AddRange(links.Select(l => l.collector));

            var ordered = linked.OrderBy(c => c.id).ToList();

            Vector3 pole = Vector3.zero;
            foreach (var q in ordered)
            {
                pole = q.FindExtreme(pivot, forward, 0, q.VertexCount,
                    ref minDot0, ref minDot1,
                    ref minPoint0, ref minPoint1);
            }

            return pole;
        }
    }

    public class WindBakingPostProcessor : IGeometryPostProcessor, ISettingable
    {
        /// <summary>
        /// Profiles the whole Execute call, including the report step.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker s_ProfExecute = new Unity.Profiling.ProfilerMarker("WindBakingPostProcessor.Execute");

        public enum PivotBakeMode
        {
            SingleDecompose,
            HierarchyDecompose,
        }

        public struct PostProcessSettings : ISettings
        {
            public PivotBakeMode bakeMode;
            public static PostProcessSettings GetDefault()
            {
                var settings = new PostProcessSettings();
                settings.bakeMode = PivotBakeMode.HierarchyDecompose;
                return settings;
            }

        }

        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        /// <summary>
        /// The uint and float fields overlay the same four bytes, so bit patterns written as uints
        /// come out unchanged as float bit patterns in packed.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct HierarchyPackedData
        {
            [FieldOffset(0x0)] public uint bits0;
            [FieldOffset(0x0)] public float float0;

            [FieldOffset(0x4)] public uint bits1;
            [FieldOffset(0x4)] public float float1;

            [FieldOffset(0x8)] public uint bits2;
            [FieldOffset(0x8)] public float float2;

            public Vector3 packed => new Vector3(float0, float1, float2);
        }


        /// <summary>
        /// Records the baked pivots for inspection. P0, N0 and H0 hold branch pivot, forward and
        /// length, while R1, P1, N1 and H1 hold a leaf's parent pivot plus its own values. It is
        /// filled during write back and handed to WindMeshDebug.
        /// </summary>
        [Serializable]
        public class WindPivotHelper
        {
            public PivotBakeMode m_BakedMode;
            public List<Vector3> m_PivotsP0 = new List<Vector3>();
            public List<Vector3> m_PivotsN0 = new List<Vector3>();
            public List<float>   m_PivotsH0 = new List<float>();

            public List<Vector3> m_PivotsR1 = new List<Vector3>();
            public List<Vector3> m_PivotsP1 = new List<Vector3>();
            public List<Vector3> m_PivotsN1 = new List<Vector3>();
            public List<float>   m_PivotsH1 = new List<float>();

            public void Clear()
            {
                m_PivotsP0.Clear();
                m_PivotsN0.Clear();
                m_PivotsH0.Clear();
                m_PivotsR1.Clear();
                m_PivotsP1.Clear();
                m_PivotsN1.Clear();
                m_PivotsH1.Clear();
            }
        }

        /// <summary>
        /// Used by the pipeline to order post processors.
        /// </summary>
        public int priority => -50;

        /// <summary>
        /// Skips assets whose root path Constants.Asset.IsStump reports as a stump.
        /// </summary>
        public bool ShouldExecute(Context context, List<LOD> assets)
        {
            return !Constants.Asset.IsStump(context.assetRootPath);
        }

        /// <summary>
        /// Only the first LOD is baked. report.Item3 records the step for the asset, and the
        /// per-surface reports in Item4 go on to the bake.
        /// </summary>
        public void Execute(Context context, List<LOD> assets, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
        {
            using (s_ProfExecute.Auto())
            using (report.Item3.AddImportStep("Post processed by " + PPUtils.GetPostProcessorString(GetType()) + " - Import settings: " + ColossalJSON.ToJSONString(context.settings)))
                BakeGeometry(context, assets[0], report.Item4);
        }

        /// <summary>
        /// context.settings must be a PostProcessSettings or the cast throws. The helper is
        /// captured by the debug hook, so it outlives this call.
        /// </summary>
        void BakeGeometry(Context context, LOD lod, Report.AssetData[] report)
        {
            var settings = (PostProcessSettings)context.settings;

            var helper = new WindPivotHelper();
            helper.m_BakedMode = settings.bakeMode;

            if (settings.bakeMode == PivotBakeMode.SingleDecompose)
            {
                BakeSingleDecompose(settings, ref lod.geometry.models, lod.surfaces, helper, report);
            }
            else if (settings.bakeMode == PivotBakeMode.HierarchyDecompose)
            {
                BakeHierarchyDecompose(settings, ref lod.geometry.models, lod.surfaces, helper, report);
            }
            else
                Debug.LogErrorFormat("Unknown pivot mode {0}", settings.bakeMode);

            // Runs only when the geometry produces debug output, attaching the pivots recorded
            // during this bake.
            lod.geometry.OnPostDebugOutput += (go) =>
                {
                    var mb = go.AddComponent<WindMeshDebug>();
                    mb.helper = helper;
                };
        }

        void BakeSingleDecompose(PostProcessSettings settings, ref ModelImporter.Model[] models, Surface[] surfaces, WindPivotHelper dstPivots, Report.AssetData[] report)
        {}

        /// <summary>
        /// Marks the surface for hierarchy-pivot animation and sets its range from the height
        /// computed in BakeHierarchyDecompose.
        /// </summary>
        private static void SetDefaultProperties(Surface surface, float height)
        {
            surface.AddKeyword("_ANIM_HIERARCHY_PIVOT");
            surface.AddProperty("_WindRangeLvlB", height);
            surface.AddProperty("_WindElasticityLvlB", 0.275F /*magic value*/);
        }

        void BakeHierarchyDecompose(PostProcessSettings settings, ref ModelImporter.Model[] models, Surface[] surfaces, WindPivotHelper dstPivots, Report.AssetData[] surfaceReport)
        {
            List<MeshComponent> uniqueComponents = new List<MeshComponent>();

            // DECOMPOSE ------------------------------------------------------------------------------------------- //

            {
                int equivalentVertexCount = 0;

                for (int modelIndex = 0; modelIndex < models.Length; modelIndex++)
                {
                    var model = models[modelIndex];
                    // equivalentVertexCount is the number of vertices in all earlier models,
                    // passed into MeshData for this model.
                    var srcMesh = new MeshData(model, equivalentVertexCount);
                    for (int sub = 0; sub < model.subMeshCount; ++sub)
                    {
                        // Stops the remaining submeshes of this model once there are more
                        // submeshes than surfaces.
                        if (sub >= surfaces.Length)
                        {
                            Debug.LogError("More submeshes than materials found. Skipping.");
                            break;
                        }

                        // Reset for each submesh, so pieces never join across submeshes or models
                        // at this stage.
                        var collectedForComponent = new Dictionary<int, MeshComponent>();
                        var indices = model.GetIndices(sub);
                        for (int i = 0; i < indices.Length; i += 3)
                        {
                            var i0 = srcMesh.GetIndex(sub, i + 0);
                            var i1 = srcMesh.GetIndex(sub, i + 1);
                            var i2 = srcMesh.GetIndex(sub, i + 2);

                            MeshComponent targetComponent = null;
                            // A triangle joins the component of its first already-seen vertex,
                            // checked in the order i0, i1, i2, and starts a new one only if none
                            // was seen. A triangle bridging two components joins only the first;
                            // the link phase can merge such pieces later.
                            if (!collectedForComponent.TryGetValue(i0, out targetComponent))
                            if (!collectedForComponent.TryGetValue(i1, out targetComponent))
                            if (!collectedForComponent.TryGetValue(i2, out targetComponent))
                            {
                                var surface = surfaces[modelIndex + sub];
                                uniqueComponents.Add(targetComponent = new MeshComponent(surface));
                            }

                            // Tags all three vertices, so later triangles touching any of them
                            // join the same component.
                            collectedForComponent[i0] = targetComponent;
                            collectedForComponent[i1] = targetComponent;
                            collectedForComponent[i2] = targetComponent;

                            targetComponent.Collect(i0, i1, i2, srcMesh, model.transform);
                            targetComponent.ClassifyHierarchyFromColor(i0, srcMesh);
                        }
                    }

                    equivalentVertexCount += model.vertexCount;
                }

                // Expand bounds.
                foreach (var q in uniqueComponents)
                {
                    // Done before linking so the bounds test in HasSharedVertex lets through
                    // pieces that only nearly touch.
                    q.bounds.Expand(0.25f);
                }

            } // End decompose.

            // LINK ------------------------------------------------------------------------------------------------ //

            {
                // Link trunks and branches.
                var merged = new HashSet<MeshComponent>();
                // Maps each surviving component to the pieces merged into it, so later candidates
                // can be checked against all of them.
                Dictionary<MeshComponent, List<MeshComponent>> linked = new Dictionary<MeshComponent, List<MeshComponent>>();

                foreach (var current in uniqueComponents)
                {
                    // A component already merged into another is skipped, so it never absorbs
                    // pieces itself.
                    if (!merged.Contains(current))
                    {
                        foreach (var other in uniqueComponents)
                        {
                            if (other == current) continue;
                            if (other.kind != current.kind) continue;
                            if (other.kindIndex != current.kindIndex) continue;
                            if (other.surface != current.surface) continue;
                            if (merged.Contains(other)) continue;

                            // Compared against squared distance: 0.1 lets trunk and branch pieces
                            // join when points lie within about 0.316, while leaves and blades
                            // need about 0.0316.
                            var epsilon =
                                other.kind == MeshComponent.Kind.Trunk  ? 0.1f :
                                other.kind == MeshComponent.Kind.Branch ? 0.1f : 0.001f;

                            var hasSharedVertex = current.HasSharedVertex(other, epsilon);
                            if (hasSharedVertex)
                            {
                                if (!linked.TryGetValue(current, out var links))
                                    linked[current] = links = new List<MeshComponent>();

                                // A candidate is merged only if it also shares a vertex with every
                                // piece already merged into current, not just with the growing
                                // current mesh.
                                bool linkedToAll = true;
                                foreach (var link in links)
                                {
                                    if (!link.HasSharedVertex(other, epsilon))
                                    {
                                        linkedToAll = false;
                                        break;
                                    }
                                }

                                if (linkedToAll)
                                {
                                    // Append grows current's collector and bounds, so later
                                    // HasSharedVertex tests on current see the merged vertices.
                                    current.Append(other);
                                    merged.Add(other);
                                    links.Add(other);
                                }
                            }
                        }
                    }
                }

                // Removal is deferred until after the loop because uniqueComponents is being
                // enumerated above.
                foreach (var q in merged)
                {
                    uniqueComponents.Remove(q);
                }

                // Expand cross-mesh bounds for merged components.
                // This is required to capture extremes in indistinct branches like hedges.
                foreach (var q in uniqueComponents)
                {
                    // Applied on top of the earlier 0.25 expansion, so the bounds checks in the
                    // pivot search reach further.
                    q.bounds.Expand(0.5f);
                }
            } // End link.

            {
                // Find node branch pivots.
                var trunkSearch = uniqueComponents.Where(x => x.kind == MeshComponent.Kind.Trunk);
                // The closest distance is shared across all trunks, so the branch's parent ends up
                // as the trunk holding the vertex nearest to the branch. The pivot is the branch
                // vertex at that spot.
                foreach (var q in uniqueComponents.Where(x => x.kind == MeshComponent.Kind.Branch))
                {
                    var closestSqrDist = float.MaxValue;
                    foreach (var trunk in trunkSearch)
                    {
                        if (q.FindClosestVertex(trunk, false, true, ref q.pivot, ref closestSqrDist))
                            q.parent = trunk;
                    }

                    if (q.parent == null)
                    {
                        Debug.LogWarning("NULL parent in branch component.");
                        q.parent = trunkSearch.FirstOrDefault();
                    }

                    // The forward search runs along the longer horizontal side of the box, away
                    // from the pivot. Example: size (4, 1, 2) gives dir = right; with the pivot
                    // 1.5 right of center, dot > 0, so fwd = left.
                    var dim = q.bounds.size;
                    var dir = dim.x > dim.z ? Vector3.right : Vector3.forward;
                    var dec = Vector3.Dot(q.pivot - q.bounds.center, dir) > 0.0F;
                    var fwd = dec ? -dir : dir;
                    var end = q.collector.FindExtreme(q.pivot, fwd, 0, q.collector.VertexCount);

                    q.forward = end - q.pivot;
                    q.fwdLen = q.forward.magnitude;
                    q.forward.Normalize();
                }

                // Link leaves, blades, and so on. May require a fallback and a second pass.
                var branchSearch = uniqueComponents.Where(x => x.kind == MeshComponent.Kind.Branch);
                // Leaves search branches and then trunks with the flutter mask on, so a trunk only
                // wins if its vertex is closer than every branch's.
                foreach (var q in uniqueComponents.Where(x => x.kind == MeshComponent.Kind.Leaf))
                {
                    // Both passes always run. Pass 0 uses the bounds test and pass 1 drops it with
                    // a fresh distance, so pass 1 can replace the parent and pivot with the
                    // nearest match anywhere.
                    for (int pass = 0; pass < 2; ++pass)
                    {
                        var respectBounds = pass == 0;

                        var closestSqrDist = float.MaxValue;
                        foreach (var branch in branchSearch)
                        {
                            if (q.FindClosestVertex(branch, true, respectBounds, ref q.pivot, ref closestSqrDist))
                                q.parent = branch;
                        }
                        foreach (var trunk in trunkSearch)
                        {
                            if (q.FindClosestVertex(trunk, true, respectBounds, ref q.pivot, ref closestSqrDist))
                                q.parent = trunk;
                        }

                        // The retry without the mask lets leaves whose vertices are all masked by
                        // the flutter map still find a pivot.
                        if (q.parent == null)
                        {
                            foreach (var branch in branchSearch)
                            {
                                // Still no parent. Try again, but ignore the flutter map.
                                if (q.FindClosestVertex(branch, false, respectBounds, ref q.pivot, ref closestSqrDist))
                                    q.parent = branch;
                            }
                            foreach (var trunk in trunkSearch)
                            {
                                if (q.FindClosestVertex(trunk, false, respectBounds, ref q.pivot, ref closestSqrDist))
                                    q.parent = trunk;
                            }
                        }

                        // In pass 0 a missing parent is left for pass 1. Only pass 1 falls back to
                        // the first trunk.
                        if (q.parent == null)
                        {
                            // Still no parent. We cannot find anything nearby, possibly because the components are too small.
                            // As a last resort, fall back to the first trunk.
                            if (pass != 0)
                            {
                                Debug.LogWarning("Still NULL parent in leaf component, falling back to random trunk root.");
                                q.parent = trunkSearch.FirstOrDefault();
                            }
                        }
                    }

                    // Find forward axis.
                    var fwd = q.collector.FindExtreme(q.pivot, q.bounds.center - q.pivot, 0, q.collector.VertexCount);

                    // The forward axis points from the pivot toward the extreme found in the
                    // direction of the leaf's box center; fwdLen keeps the length before
                    // normalizing.
                    q.forward = fwd - q.pivot;
                    q.fwdLen = q.forward.magnitude;
                    q.forward.Normalize();
                }
            }

            // WRITE BACK ------------------------------------------------------------------------------------------ //

            dstPivots.Clear();
            {
                // The sort key puts kind in the high bits and the surface index in the low bits,
                // so trunks come first, then branches, then leaves, each grouped by surface.
                // Example: a branch on surface 0 gives 65536, a leaf on surface 1 gives 131073.
                uniqueComponents = uniqueComponents.OrderBy(x => ((int)x.kind << 16) | Array.IndexOf(surfaces, x.surface)).ToList();
                foreach (var q in uniqueComponents)
                {
                    Vector3 batched = Vector3.zero;

                    // Leaves pack their parent's pivot as level 0 and their own as level 1, so a
                    // leaf whose parent is a trunk carries that trunk's zero pivot and forward.
                    if (q.kind == MeshComponent.Kind.Leaf)
                    {
                        batched = PackHierarchyPivotData(true, q.parent.pivot, q.parent.forward, true, q.pivot, q.forward);

                        dstPivots.m_PivotsR1.Add(q.parent.pivot);
                        dstPivots.m_PivotsP1.Add(q.pivot);
                        dstPivots.m_PivotsN1.Add(q.forward);
                        dstPivots.m_PivotsH1.Add(q.fwdLen);
                    }
                    else if (q.kind == MeshComponent.Kind.Branch)
                    {
                        batched = PackHierarchyPivotData(true, q.pivot, q.forward, false, Vector3.zero, Vector3.zero);

                        dstPivots.m_PivotsP0.Add(q.pivot);
                        dstPivots.m_PivotsN0.Add(q.forward);
                        dstPivots.m_PivotsH0.Add(q.fwdLen);
                    }
                    else
                    {
                        // Trunks get both levels disabled, which zeroes the forward bits;
                        // positions of zero are still packed.
                        batched = PackHierarchyPivotData(false, Vector3.zero, Vector3.zero, false, Vector3.zero, Vector3.zero);
                    }

                    // Every vertex of a component gets the same packed value, so the data is
                    // constant per piece.
                    for (int i = 0, n = q.collector.VertexCount; i < n; ++i)
                    {
                        q.collector.PushUV3(batched);
                    }
                }
            }

            // Flatten the whole structure, keeping in mind we're expecting
            // the surface array for indexing, whereas we may have more or fewer
            // components than the result of the above surface and model arrays.
            List<MeshCollector> collectors = new List<MeshCollector>();
            List<Surface> collectorsSurfaces = new List<Surface>();
            // Neighbouring components with the same surface are merged into one collector. Because
            // of the sort, pieces of different kinds that share a surface merge only when they end
            // up next to each other.
            for (int ordTrav = 0, ordCount = uniqueComponents.Count; ordTrav < ordCount; ordTrav++)
            {
                var q = uniqueComponents[ordTrav];
                // Example: sorted surfaces [A, A, B, B, B] give two collectors, one per surface,
                // with ordTrav jumping past merged entries.
                while (ordTrav + 1 < ordCount && q.surface == uniqueComponents[ordTrav + 1].surface)
                {
                    q.Append(uniqueComponents[++ordTrav]);
                }
                collectors.Add(q.collector);
                collectorsSurfaces.Add(q.surface);
            }

            // The merged collectors must line up one-to-one with surfaces. The models array grows
            // to the collector count; models beyond that count are left untouched.
            Assert.AreEqual(collectors.Count, surfaces.Length);
            // Entries beyond the old model count start as null and are written from models[0]
            // below.
            Array.Resize(ref models, Math.Max(models.Length, collectors.Count));
            for (int i = 0, n = collectors.Count; i < n; i++)
            {
                var src = models[i] ?? models[0];
                models[i] = collectors[i].WriteModel(src, 3);
            }

            // 2.2 times the first submesh's half-height, i.e. 1.1 times its full height. Example:
            // extents.y of 5 gives a wind range of 11.
            float height = models[0].subMeshes[0].bounds.extents.y * 2.2F;

            // Surface 0 must be the root template, and a second surface, if present, must be the
            // leaves template; both get the same defaults.
            Assert.AreEqual(surfaces[0].template, "VegRoot");
            surfaceReport[0].AddImportStep("Post processed by " + PPUtils.GetPostProcessorString(GetType()) + " - Import settings: " + ColossalJSON.ToJSONString(settings));
            SetDefaultProperties(surfaces[0], height);
            if (surfaces.Length > 1)
            {
                Assert.AreEqual(surfaces[1].template, "VegLeaves");
                SetDefaultProperties(surfaces[1], height);
            }
        }

        /// <summary>
        /// Maps [-range, range] linearly onto [0, 2^bits - 1] and clamps outside values. Example:
        /// val 2, range 8, 10 bits gives 2/16 + 0.5 = 0.625, times 1023 = 639.375, rounded to 639.
        /// </summary>
        static uint PackSFloatToFixed(float val, float range, int bits)
        {
            var max = (1 << bits) - 1;

            return (uint)Mathf.Clamp(Mathf.RoundToInt(((val / (range * 2) + 0.5F)) * max), 0, max);
        }

        /// <summary>
        /// Maps [0, range] onto [0, 2^bits - 1] and clamps. Example: val 4, range 32, 12 bits gives
        /// 0.125 times 4095 = 511.875, rounded to 512.
        /// </summary>
        static uint PackUFloatToFixed(float val, float range, int bits)
        {
            var max = (1 << bits) - 1;
            return (uint)Mathf.Clamp(Mathf.RoundToInt((val / (range)) * max), 0, max);
        }

        static Vector3 PackHierarchyPivotData(bool enable0, Vector3 pos0, Vector3 fwd0, bool enable1, Vector3 pos1, Vector3 fwd1)
        {
            // Each position uses 10 + 12 + 10 bits: x and z signed within ±8, y unsigned within
            // 0..32, filling one 32-bit word.
            uint bits00 = PackSFloatToFixed(pos0.x, 8, 10);
            uint bits01 = PackUFloatToFixed(pos0.y, 32, 12);
            uint bits02 = PackSFloatToFixed(pos0.z, 8, 10);

            // Forward x gets 8 bits and z gets 7, both within ±1, while y keeps only its sign, so
            // two forwards fit in one word.
            uint bits03 = PackSFloatToFixed(fwd0.x, 1, 8);
            uint bits04 = PackSFloatToFixed(fwd0.z, 1, 7);
            uint bits05 = (uint)(fwd0.y > 0 ? 1 : 0);

            uint bits10 = PackSFloatToFixed(pos1.x, 8, 10);
            uint bits11 = PackUFloatToFixed(pos1.y, 32, 12);
            uint bits12 = PackSFloatToFixed(pos1.z, 8, 10);

            uint bits13 = PackSFloatToFixed(fwd1.x, 1, 8);
            uint bits14 = PackSFloatToFixed(fwd1.z, 1, 7);
            uint bits15 = (uint)(fwd1.y > 0 ? 1 : 0);

            // Disabling a level zeroes only its forward bits; its position bits are still written
            // from the given vector.
            if (!enable0)
            {
                bits03 = bits04 = bits05 = 0;
            }

            if (!enable1)
            {
                bits13 = bits14 = bits15 = 0;
            }

            HierarchyPackedData data = new HierarchyPackedData();
            // Layout: x in bits 31..22, y in 21..10, z in 9..0.
            data.bits0 = (bits00 << 22) | (bits01 << 10) | (bits02);
            // Level 0 forward goes in the high half (x in bits 31..24, z in 23..17, sign in 16)
            // and level 1 forward in the low half (x in 15..8, z in 7..1, sign in 0).
            data.bits1 = (bits03 << 24) | (bits04 << 17) | (bits05 << 16) | (bits13 << 8) | (bits14 << 1) | (bits15);
            data.bits2 = (bits10 << 22) | (bits11 << 10) | (bits12);

            // The float fields reinterpret the three words bit for bit, so these floats are bit
            // containers rather than numeric values.
            return data.packed;
        }
    }
}
