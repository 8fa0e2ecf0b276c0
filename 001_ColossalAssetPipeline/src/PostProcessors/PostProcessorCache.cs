/*
 * Builds four lists of post-processor instances, one for each post-processor interface, sorts each
 * by priority, and keeps them in static fields. Each getter builds its list on first use. It finds
 * every concrete type that implements its interface, creates one instance of each with the
 * parameterless constructor, sorts them by ascending priority and stores the list. Later calls
 * return that same list and the same instances. CachePostProcessors builds all four lists up front
 * and writes the found type names to an optional import report and to the verbose log. Nothing
 * here clears the fields, so the scan runs at most once per list for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.Mathematics;
using Colossal.Reflection;
using Colossal.Logging;

namespace Colossal.AssetPipeline.PostProcessors
{
    public static class PostProcessorCache
    {
        /// <summary>
        /// Each of these four fields stays null until its getter first succeeds, and from then on
        /// holds the sorted list that every later call returns.
        /// </summary>
        private static IReadOnlyList<IModelPostProcessor> sModelPostProcessors;
        private static IReadOnlyList<IModelSurfacePostProcessor> sModelSurfacePostProcessors;
        private static IReadOnlyList<IGeometryPostProcessor> sGeometryPostProcessors;
        private static IReadOnlyList<ITexturePostProcessor> sTexturePostProcessors;

        private static ILog log = LogManager.GetLogger("AssetPipeline");
        
        /// <summary>
        /// Calling this before importing moves the reflection scan and the instance creation out of
        /// the first post-processing step; with a null report only the log gets the listing.
        /// </summary>
        public static void CachePostProcessors(ImportStep report = null)
        {
            IReadOnlyList<IModelPostProcessor> modelPP = GetModelPostProcessors();
            IReadOnlyList<IModelSurfacePostProcessor> modelSurfacePP = GetModelSurfacePostProcessors();
            IReadOnlyList<IGeometryPostProcessor> geometryPP = GetGeometryPostProcessors();
            IReadOnlyList<ITexturePostProcessor> texturePP = GetTexturePostProcessors();

            if (report != null)
            {
                // Names are the runtime type names joined in sorted order, so a list like
                // "SkinPostProcessor, OtherProcessor" means the first has the lower priority
                // value.
                report.AddMessage($"Model Post Processors: {string.Join(", ", modelPP.Select(s => s.GetType().Name))}", Severity.Normal);
                report.AddMessage($"Model Surface Post Processors: {string.Join(", ", modelSurfacePP.Select(s => s.GetType().Name))}", Severity.Normal);
                report.AddMessage($"Geometry Post Processors: {string.Join(", ", geometryPP.Select(s => s.GetType().Name))}", Severity.Normal);
                report.AddMessage($"Texture Post Processors: {string.Join(", ", texturePP.Select(s => s.GetType().Name))}", Severity.Normal);
            }
            
            // The level is checked first so the joined name strings are only built when verbose
            // output would be kept.
            if (log.isLevelEnabled(Level.Verbose))
            {
                log.VerboseFormat("Model Post Processors: {0}", string.Join(", ", modelPP.Select(s => s.GetType().Name)));
                log.VerboseFormat("Model Surface Post Processors: {0}", string.Join(", ", modelSurfacePP.Select(s => s.GetType().Name)));
                log.VerboseFormat("Geometry Post Processors: {0}", string.Join(", ", geometryPP.Select(s => s.GetType().Name)));
                log.VerboseFormat("Texture Post Processors: {0}", string.Join(", ", texturePP.Select(s => s.GetType().Name)));
            }
        }

        public static IReadOnlyList<IModelPostProcessor> GetModelPostProcessors()
        {
            // Lazy build: the scan, the instance creation and the sort happen only when the field
            // is still null.
            if (sModelPostProcessors == null)
            {
                List<IModelPostProcessor> postProcessors = new List<IModelPostProcessor>();
                IEnumerable<Type> postProcessorTypes = ReflectionUtils.GetAllTypesDerivedFrom<IModelPostProcessor>(true);

                foreach (Type type in postProcessorTypes)
                {
                    // Abstract types and interfaces among the scan results are skipped because
                    // Activator.CreateInstance cannot create them.
                    if (!type.IsAbstract && !type.IsInterface)
                    {
                        // Each concrete type needs a parameterless constructor, or
                        // Activator.CreateInstance throws; the field is then left null, so the
                        // next call scans again.
                        postProcessors.Add((IModelPostProcessor) Activator.CreateInstance(type));
                    }
                }

                // Ascending order, so a processor with priority -10 comes before one with priority
                // 0. List.Sort is not stable, so processors with equal priority have no guaranteed
                // relative order.
                postProcessors.Sort((IModelPostProcessor a, IModelPostProcessor b) => a.priority.CompareTo(b.priority));
                
                sModelPostProcessors = postProcessors;
            }

            return sModelPostProcessors;
        }

        /// <summary>
        /// Same build-once pattern as GetModelPostProcessors, here for IModelSurfacePostProcessor.
        /// </summary>
        public static IReadOnlyList<IModelSurfacePostProcessor> GetModelSurfacePostProcessors()
        {
            if (sModelSurfacePostProcessors == null)
            {
                List<IModelSurfacePostProcessor> postProcessors = new List<IModelSurfacePostProcessor>();
                IEnumerable<Type> postProcessorTypes = ReflectionUtils.GetAllTypesDerivedFrom<IModelSurfacePostProcessor>(true);
                
                foreach (Type type in postProcessorTypes)
                {
                    if (!type.IsAbstract && !type.IsInterface)
                    {
                        postProcessors.Add((IModelSurfacePostProcessor) Activator.CreateInstance(type));
                    }
                }

                postProcessors.Sort((IModelSurfacePostProcessor a, IModelSurfacePostProcessor b) => a.priority.CompareTo(b.priority));
                
                sModelSurfacePostProcessors = postProcessors;
            }

            return sModelSurfacePostProcessors;
        }
        
        /// <summary>
        /// Same build-once pattern as GetModelPostProcessors, here for IGeometryPostProcessor.
        /// </summary>
        public static IReadOnlyList<IGeometryPostProcessor> GetGeometryPostProcessors()
        {
            if (sGeometryPostProcessors == null)
            {
                List<IGeometryPostProcessor> postProcessors = new List<IGeometryPostProcessor>();
                IEnumerable<Type> postProcessorTypes = ReflectionUtils.GetAllTypesDerivedFrom<IGeometryPostProcessor>(true);
                
                foreach (Type type in postProcessorTypes)
                {
                    if (!type.IsAbstract && !type.IsInterface)
                    {
                        postProcessors.Add((IGeometryPostProcessor) Activator.CreateInstance(type));
                    }
                }

                postProcessors.Sort((IGeometryPostProcessor a, IGeometryPostProcessor b) => a.priority.CompareTo(b.priority));
                
                sGeometryPostProcessors = postProcessors;
            }

            return sGeometryPostProcessors;
        }
        
        /// <summary>
        /// Same build-once pattern as GetModelPostProcessors, here for ITexturePostProcessor.
        /// </summary>
        public static IReadOnlyList<ITexturePostProcessor> GetTexturePostProcessors()
        {
            if (sTexturePostProcessors == null)
            {
                List<ITexturePostProcessor> postProcessors = new List<ITexturePostProcessor>();
                IEnumerable<Type> postProcessorTypes = ReflectionUtils.GetAllTypesDerivedFrom<ITexturePostProcessor>(true);
                
                foreach (Type type in postProcessorTypes)
                {
                    if (!type.IsAbstract && !type.IsInterface)
                    {
                        postProcessors.Add((ITexturePostProcessor) Activator.CreateInstance(type));
                    }
                }

                postProcessors.Sort((ITexturePostProcessor a, ITexturePostProcessor b) => a.priority.CompareTo(b.priority));
                
                sTexturePostProcessors = postProcessors;
            }

            return sTexturePostProcessors;
        }
    }
}
