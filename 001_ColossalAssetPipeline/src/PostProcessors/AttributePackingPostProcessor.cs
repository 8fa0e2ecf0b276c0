/*
 * Shrinks the vertex data of imported models by re-encoding attributes in place. PackModel walks a
 * model's attributes and sends Float32 ones to PackFloatAttribute and UInt32 ones to
 * PackUIntAttribute. Each of those either swaps in a smaller attribute through ReplaceAttribute
 * or, for unpacked floats, truncates mantissa bits in the existing buffer. The per-model Execute
 * packs one model of a ModelAsset. The LOD-list Execute pairs every model of every LOD with its
 * surface, so octahedral encoding can add a keyword to that surface. Both run under a profiler
 * marker and a report import step that records the settings used.
 */
using System.Collections.Generic;
using Colossal.Json;
using Unity.Collections;
using Unity.Burst;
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
	// Always applied in the pipeline
	[BurstCompile]
	public partial class AttributePackingPostProcessor : IGeometryPostProcessor, ISettingable
	{
		/// <summary>
		/// Shared by both settings-typed Execute overloads, so their time is reported under one
		/// profiler name.
		/// </summary>
		static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("AttributePackingPostProcessor.Execute");

		[System.Serializable]
		public struct PostProcessSettings : ISettings
		{
			/// <summary>
			/// Passed unchanged to NativeMath.ArrayFloatDropMantissaBits; zero or less turns the
			/// step off in PackFloatAttribute.
			/// </summary>
			public int dropFloatBits;   // How many float mantissa bits to drop before compression
			public bool octaNormalsTangents;        // Enable octahedral encoding of normals and tangents
			/// <summary>
			/// Indexed by TexCoord number, 0 to 7, for any UV attribute, so the array needs at
			/// least eight entries.
			/// </summary>
			public bool[] halfUVs;      // Enable half precision for the specified UV sets, no effect on mesh size but can save on memory/vram

			public static PostProcessSettings GetDefault()
			{
				// UV3 is the only set left at full precision by default, so it falls through to
				// mantissa dropping instead.
				bool[] halfUVSettings = new[]
				{
					true, true, true, false, // UV0, UV1, UV2 (lightmaps), UV3
					true, true, true, true   // UV4, UV5, UV6, UV7
				};

				return new PostProcessSettings
				{
					dropFloatBits = 8,
					octaNormalsTangents = true,
					halfUVs = halfUVSettings
				};
			}
		}

		public ISettings GetDefaultSettings()
		{
			return PostProcessSettings.GetDefault();
		}

		public int priority => 100;

		/// <summary>
		/// Of the three ShouldExecute overloads, only the LOD-list one returns true.
		/// </summary>
		public bool ShouldExecute(Context context, ModelAsset model, int modelIndex, Surface surface)
		{
			return false;
		}

		public bool ShouldExecute(ISettings settings, ModelAsset model, int modelIndex, Surface surface)
		{
			return false;
		}

		// Something to do for all geometry assets
		public bool ShouldExecute(Context context, List<LOD> asset)
		{
			return true;
		}

		public void Execute(Context context, ModelAsset model, int modelIndex, Surface surface, Report.FileReport report)
		{
			// The context settings must be a PostProcessSettings, or the unboxing cast throws.
			Execute((PostProcessSettings)context.settings, model, modelIndex, surface, report);
		}

		public void Execute(Context context, List<LOD> asset, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
		{
			Execute((PostProcessSettings)context.settings, asset, report);
		}

		private void Execute(PostProcessSettings settings, ModelAsset modelAsset, int modelIndex, Surface surface, Report.FileReport report)
		{
			using var markerScope = s_ProfExecute.Auto();

			using (var step = report.AddImportStep($"Post processed by {PPUtils.GetPostProcessorString(GetType())} - " +
							 $"Import settings: {settings.ToJSONString()}"))
			{
				// Only the model at modelIndex is packed; the asset's other models are left as
				// they are.
				var model = modelAsset.instance[modelIndex];
				PackModel(settings, model, surface);
			}
		}

		public void Execute(PostProcessSettings settings, List<LOD> assets, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
		{
			using var markerScope = s_ProfExecute.Auto();

			using (report.AddImportStep($"Post processed by {PPUtils.GetPostProcessorString(GetType())} - " +
							 $"Import settings: {settings.ToJSONString()}"))
			{
				foreach (var asset in assets)
				{
					// The counter restarts for each LOD because surfaces is indexed in parallel
					// with that LOD's geometry models; a LOD without surfaces passes null, so no
					// keyword is set.
					int surfaceIndex = 0;
					var surfaces = asset.surfaces;
					foreach (var model in asset.geometry)
					{
						PackModel(settings, model, surfaces != null ? surfaces[surfaceIndex++] : null);
					}
				}
			}
		}

		public static void PackModel(PostProcessSettings settings, Importers.ModelImporter.Model model, ISurface surface)
		{
			int vertexCount = model.vertexCount;

			// Attributes in any other format, such as half or byte data, pass through untouched.
			foreach (var vertexAttr in model)
			{
				if (vertexAttr.format == VertexAttributeFormat.Float32)
				{
					PackFloatAttribute(settings, model, surface, vertexAttr, vertexCount);
				}
				else if (vertexAttr.format == VertexAttributeFormat.UInt32)
				{
					PackUIntAttribute(model, vertexAttr, vertexCount);
				}
			}
		}

		// Pack float4 attributes to 8bit/4 components
		[BurstCompile]
		static void ArrayFloat4ToUnorm(ref NativeArray<byte> srcData, ref NativeArray<byte> dstData, int count)
		{
			NativeArray<float4> floatArray = srcData.Reinterpret<float4>(sizeof(byte));
			NativeArray<uint> byteArray = dstData.Reinterpret<uint>(sizeof(byte));
			for (int i = 0; i < count; ++i)
			{
				float4 sv = floatArray[i];
				sv = saturate(sv);
				sv = (sv * 255.0f) + 0.5f;
				uint4 bv = (uint4)sv;
				uint packedColor = (bv.x) | (bv.y << 8) | (bv.z << 16) | (bv.w << 24);
				byteArray[i] = packedColor;
			}
		}

		[BurstCompile]
		static void ArrayUInt32To8(ref NativeArray<byte> srcData, ref NativeArray<byte> dstData, int count)
		{
			// count is the number of components, vertexCount * 4 from the caller. The byte at i *
			// 4 is the first byte of each 4-byte value, which on little-endian platforms is the
			// low byte and holds the whole value once the maximum is known to be at most 255.
			for (int i = 0; i < count; ++i)
			{
				dstData[i] = srcData[i * 4];
			}
		}

		[BurstCompile]
		static uint ArrayUInt4MaxValue(ref NativeArray<byte> srcData, int count)
		{
			// Reads one uint4 per vertex, takes the per-component maximum, then reduces the four
			// lanes: rows (3,7,1,0) and (9,2,0,0) give (9,7,1,0), then max(9,1)=9 and max(7,0)=7,
			// so 9 is returned.
			var srcVec = srcData.Reinterpret<uint4>(sizeof(byte));
			uint4 maxValue = 0u;
			for (int i = 0; i < count; ++i)
			{
				maxValue = max(maxValue, srcVec[i]);
			}
			var max2 = max(maxValue.xy, maxValue.zw);
			return max(max2.x, max2.y);
		}

		/// <summary>
		/// Applies at most one re-encoding per float attribute, tested in order: octahedral
		/// normals, octahedral tangents, half UVs, then mantissa dropping. Each branch also needs
		/// its setting and dimension to match, so a 2-component normal or a UV set turned off in
		/// halfUVs falls through to the last test.
		/// </summary>
		static unsafe void PackFloatAttribute(PostProcessSettings settings, Importers.ModelImporter.Model model,
			ISurface surface, Importers.ModelImporter.Model.VertexData attr, int vertexCount)
		{
#pragma warning disable IDE0075 // Simplify conditional expression
			// Octahedral normals and tangents
			if (settings.octaNormalsTangents && attr.attribute == VertexAttribute.Normal && attr.dimension == 3)
			{
				// With no surface, as for a LOD without surfaces, the data is still converted but
				// no keyword is added.
				if (surface != null)
					surface.AddKeyword("_TANGENTSPACE_OCTO");

				var format = VertexAttributeFormat.SNorm16;
				var dimension = 2;
				// Two SNorm16 components of 2 bytes each: 100 vertices need 2*2*100 = 400 bytes
				// instead of the 1200 bytes of three floats.
				var octaNormalsSize = format.FormatToSize() * dimension * vertexCount;
				var octaNormals = new NativeArray<byte>(octaNormalsSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
				NativeMath.ArrayNormalsToOctahedral((System.IntPtr)attr.data.GetUnsafeReadOnlyPtr(), vertexCount, (System.IntPtr)octaNormals.GetUnsafePtr());

				var replacementVAD = new Importers.ModelImporter.Model.VertexData(attr.attribute,
								   format, dimension, octaNormals, isPacked: false); 
				model.ReplaceAttribute(replacementVAD);
			}
			else if (settings.octaNormalsTangents && attr.attribute == VertexAttribute.Tangent && attr.dimension == 4)
			{
				if (surface != null)
					surface.AddKeyword("_TANGENTSPACE_OCTO");

				var format = VertexAttributeFormat.Float32;
				var dimension = 1;
				// Each tangent becomes a single 32-bit value, 4 bytes per vertex instead of the 16
				// of the float4 input.
				var octaTangentsSize = format.FormatToSize() * dimension * vertexCount;
				var octaTangents = new NativeArray<byte>(octaTangentsSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
				NativeMath.ArrayTangentsToOctahedral((System.IntPtr)attr.data.GetUnsafeReadOnlyPtr(), vertexCount, (System.IntPtr)octaTangents.GetUnsafePtr());

				var replacementVAD = new Importers.ModelImporter.Model.VertexData(attr.attribute,
								   format, dimension, octaTangents, isPacked: true);
				model.ReplaceAttribute(replacementVAD);
			}
			else if (attr.attribute >= VertexAttribute.TexCoord0 && attr.attribute <= VertexAttribute.TexCoord7 && settings.halfUVs[(int)attr.attribute - (int)VertexAttribute.TexCoord0])
			{
				var format = VertexAttributeFormat.Float16;
				var dimension = attr.dimension;
				// Odd widths are padded to the next even count, so a 3-component UV set of 100
				// vertices becomes 4 halves, 2*4*100 = 800 bytes. ArrayFloatToHalf gets both the
				// source width and the padded width.
				if (dimension == 1 || dimension == 3)
					++dimension;
				var halfSize = format.FormatToSize() * dimension * vertexCount;
				var dataHalf = new NativeArray<byte>(halfSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
				NativeMath.ArrayFloatToHalf((System.IntPtr)attr.data.GetUnsafeReadOnlyPtr(), vertexCount, attr.dimension, (System.IntPtr)dataHalf.GetUnsafePtr(), dimension);

				var replacementVAD = new Importers.ModelImporter.Model.VertexData( attr.attribute,
								   format, dimension, dataHalf, isPacked: true);
				model.ReplaceAttribute(replacementVAD);
			}
			// Drop float bits on attributes that were not converted to octaTangents or were not uvs
			else if (settings.dropFloatBits > 0 && !attr.isPacked)
			{
				// Works in place over vertexCount * dimension floats, so no replacement attribute
				// is created; attributes already flagged as packed are skipped.
				NativeMath.ArrayFloatDropMantissaBits((System.IntPtr)attr.data.GetUnsafePtr(), vertexCount * attr.dimension, settings.dropFloatBits);
			}
#pragma warning restore IDE0075 // Simplify conditional expression
		}

		static void PackUIntAttribute(Importers.ModelImporter.Model model, Importers.ModelImporter.Model.VertexData attr, int vertexCount)
		{
			// Pack blend indices to 8 bits per component when they fit
			if (attr.attribute == VertexAttribute.BlendIndices && attr.dimension == 4)
			{
				var srcData = attr.data;

				// Find the max value, if <= 255 convert to 8 + 8 + 8 + 8
				var maxValue = ArrayUInt4MaxValue(ref srcData, vertexCount);
				// Larger indices don't fit a byte, so in that case the attribute keeps its 32-bit
				// data.
				if (maxValue <= 255)
				{
					var format = VertexAttributeFormat.UInt8;
					var dimension = 4;
					// 4 bytes per vertex instead of 16, so 100 vertices need 400 bytes.
					var dataSize = format.FormatToSize() * dimension * vertexCount;
					var data = new NativeArray<byte>(dataSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
					ArrayUInt32To8(ref srcData, ref data, vertexCount * dimension);

					var replacementVAD = new Importers.ModelImporter.Model.VertexData(attr.attribute, 
										 format, dimension, data, isPacked: true);
					model.ReplaceAttribute(replacementVAD);
				}
			}
		}
	}
}
