/*
 * Generates lower-detail LODs for a single-LOD asset by simplifying each of its models with the
 * native mesh simplifier. For each configured level that isn't Skip, each model of the first LOD
 * is either left out by name or simplified toward a target index count and error.
 * MeshOptData.ExtractResult turns the index buffers back into models. Left-out models are dropped
 * together with their surfaces, and the new LOD is appended to the list. Every level starts from
 * the first LOD's models held in LODInputData, not from the level generated before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Colossal.Json;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine.Rendering;
using Colossal.AssetPipeline.Native;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using LogType = Colossal.Logging.LogType;
using static Unity.Mathematics.math;
using static Colossal.AssetPipeline.PostProcessors.PPUtils;

namespace Colossal.AssetPipeline.PostProcessors
{
	public class CharacterLODPostProcessor : IGeometryPostProcessor, ISettingable
	{
		static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("CharacterLODPostProcessor.Execute");

		public ISettings GetDefaultSettings() => PostProcessSettings.GetDefault();

		public int priority => 0;
		/// <summary>
		/// Runs only when exactly one LOD is present, so asset[0] is the sole source and the first
		/// generated LOD gets index 1.
		/// </summary>
		public bool ShouldExecute(Context context, List<LOD> assets)
		{
			if (assets.Count != 1)
			{
				return false;
			}
			return true;
		}

		[System.Serializable]
		public struct PostProcessSettings : ISettings
		{
			[System.Serializable]
			public struct LODLevelSettings
			{
				public enum LODMode
				{
					Simplify,
					SimplifySloppy,
					/// <summary>
					/// A level in Skip mode produces no LOD in Execute.
					/// </summary>
					Skip = 10
				}

				public LODMode mode;
				public float maxDeviation;
				/// <summary>
				/// Fraction of the source index count to aim for, with a floor of 24 indices.
				/// </summary>
				public float percentTriangles;
				/// <summary>
				/// Any model whose name contains one of these substrings, compared ordinally and
				/// case-sensitively, is dropped from that level.
				/// </summary>
				public string[ ] skipNames;
			}

			public Dictionary<string, LODLevelSettings> levels;

			public static PostProcessSettings GetDefault()
			{
			PostProcessSettings settings;
				{
					var levels = new Dictionary<string, LODLevelSettings>();
					levels.Add("LOD1", new LODLevelSettings
					{
						mode = LODLevelSettings.LODMode.Simplify,
						maxDeviation = 0.05f,
						percentTriangles = 0.25f,
						skipNames = new[]
						{
							"_mouth",
							"_eyelashes",
						}
					});
					// LOD2 aims for 5% of the triangles in sloppy mode with a larger error, and
					// also drops the eye models.
					levels.Add("LOD2", new LODLevelSettings
					{
						mode = LODLevelSettings.LODMode.SimplifySloppy,
						maxDeviation = 0.35f,
						percentTriangles = 0.05f,
						skipNames = new[]
						{
							"_mouth",
							"_eyeLeft",
							"_eyeRight",
							"_eyelashes",
						}
					});

					settings.levels = levels;
				};
				return settings;
			}
		}

		public void Execute(Context context, List<LOD> asset, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
		{
			Execute(context.globalSettings, (PostProcessSettings)context.settings, context.assetRootPath, asset, report);
		}

		public void Execute(Settings globalSettings, PostProcessSettings settings, string assetRootPath, List<LOD> asset, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
		{
			using var markerScope = s_ProfExecute.Auto();

			using var resultStep = report.AddImportStep(
				$"Post processed by {PPUtils.GetPostProcessorString(GetType())} - " +
				$"Import settings: {settings.ToJSONString()}");
			// Built once and reused for every level; outputData is cleared per level instead.
			using var inputData = new LODInputData(report.Item2, asset[0].geometry.models, requireForStateReading: false, makeCopy: true);
			using var outputData = new LODOutputData(makeCopy: false, copyLOD: true);
			foreach (var levelPair in settings.levels)
			{
				string levelKey = levelPair.Key;
				var level = levelPair.Value;

				if (level.mode != PostProcessSettings.LODLevelSettings.LODMode.Skip)
				{
					// asset.Count grows by one after each generated level, so the name follows the
					// number of LODs already present.
					var newLODName = LOD.MakeName(asset[0].geometry.name, asset.Count);

					outputData.Clear();

					for (int i = 0; i < inputData.meshOptInputs.Count; i++)
					{
						string inputName = asset[0].geometry.models[i].name;
						if (level.skipNames != null && level.skipNames.Any(substring => inputName.Contains(substring, StringComparison.Ordinal)))
						{
							// A null placeholder keeps buffer i paired with model i for
							// ExtractResult.
							outputData.meshOptIndexBuffers.Add(null);
							continue;
						}

						nint mesh = inputData.meshOptInputs[i];
						NativeModelImport.GetMeshDesc(mesh, out NativeModelImport.MeshDesc meshDesc);

						int[] optIndices = new int[ meshDesc.indexCount ];

						// For example, 3000 indices at 0.25 give 750; 300 indices at 0.05 give 15,
						// which is raised to the floor of 24 indices, 8 triangles.
						int target_index_count = (int)(meshDesc.indexCount * level.percentTriangles);
						target_index_count = max(target_index_count, 24);
						float target_error = clamp(level.maxDeviation, 0.0f, 1.0f);

						// Weighting factor for each vertex attribute in the error metric.
						// Must be in the same order they are sent to the simplifier as in:
						// 	position, normal, tangent, color, uv
						// position and uvs are implicitly supplied to the simplifier.
						var attrWeights = new NativeArray<float>(meshDesc.attributesCount - 1, Allocator.Persistent);
						int writeIdx = 0;
						for (int a = 0; a < meshDesc.attributesCount;++a)
						{
							NativeModelImport.GetMeshVertexAttribute(mesh, a, out NativeModelImport.AttributeData attributeData);
							
							if (attributeData.attribute == VertexAttribute.Position)
								continue;

							float weight = 0.01f;
							if (attributeData.attribute == VertexAttribute.Color)
								weight = 1.0f;

							attrWeights[writeIdx] = weight;
							++writeIdx;
						}

						unsafe
						{
							fixed (int* optIndicesPtr = optIndices)
							{
								// Sloppy mode is sent as flag 1 and Simplify as 0. The return
								// value is the number of indices written into optIndices, which is
								// sized for the full source index count.
								int resultSimplified = NativeModelImport.MeshSimplify(mesh, target_index_count, target_error, (nint)attrWeights.GetUnsafeReadOnlyPtr(), level.mode == PostProcessSettings.LODLevelSettings.LODMode.SimplifySloppy ? 1 : 0, (nint)optIndicesPtr);
								// Keep a single degenerate triangle when nothing is left after the simplification.
								if (resultSimplified < 3 && optIndices.Length >= 3)
								{
									// The length check leaves sources shorter than three indices
									// as returned; otherwise three zero indices keep the model
									// from ending up empty.
									resultSimplified = 3;
									optIndices[0] = optIndices[1] = optIndices[2] = 0;
								}

								Array.Resize(ref optIndices, resultSimplified);
								outputData.meshOptIndexBuffers.Add(optIndices);
							}

							// Freed on each pass because a new weight array is allocated for every
							// model.
							attrWeights.Dispose();
						}
					}

					var newLODReport = report.Item1.AddAssetData(newLODName, typeof(Geometry), true);
					string stepText =
						$"Generated by {PPUtils.GetPostProcessorString(GetType())} - " +
						$"Level #{levelKey} - Import settings: {level.ToJSONString()}";
					using var newLODReportStep = newLODReport.AddImportStep(stepText);
					string virtualAssetPath = $"CharacterLODPostProcessor/{assetRootPath}/{newLODName}";
					var result = MeshOptData.ExtractResult(stepText, newLODName, virtualAssetPath, parseNameForMatSuffix: false, 
						inputModels: asset[0].geometry.models, 
						outputIndexBuffers: outputData.meshOptIndexBuffers, 
						report: (report.Item2, newLODReport));
					var filteredSurfaces = new List<Surface>();
					var filteredModels = new List<Importers.ModelImporter.Model>();
					// result is indexed like the input models, so surface i stays with model i and
					// the surfaces of dropped models are removed with them.
					for (int i = 0; i < result.Length; ++i)
					{
						if (result[i] != null)
						{
							filteredModels.Add(result[i]);
							filteredSurfaces.Add(asset[0].surfaces[i]);
						}
					}
					// The LOD index is asset.Count before the Add, the same value used to build
					// its name.
					LOD newLOD = new LOD(new Geometry(filteredModels.ToArray()), filteredSurfaces.ToArray(), asset.Count);
					asset.Add(newLOD);
				}
			}
		}
	}
}
