/*
 * Imports JSON settings files into a Settings object and fills it with import settings,
 * asset-mapping rules and shared-asset paths. TryImport wraps the inherited Import in a report
 * step. The Expand override then walks each top-level JSON key and splits it with ParseName into
 * name, LOD, module, material and suffix. LOD and Surface entries become post-processor settings
 * stored under derived keys such as #tree.LODS_Sub2, and each key is bound to an asset-name
 * pattern through ExpandAssetMapping. When expansion is requested, the static Expand appends a
 * fixed table of default patterns and shared assets, then calls CacheRegexPatterns last; every
 * helper reports whether it changed the settings and callers OR these flags together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.Collections;
using Colossal.IO;
using Colossal.Json;

namespace Colossal.AssetPipeline
{
	/// <summary>
	/// Registered for the .json extension; the JSONImporter base supplies Import and types the
	/// parsed content as Settings.
	/// </summary>
	[Extension(new string[] { ".json" })]
	public class SettingsImporter : JSONImporter<Settings>
	{
		// Stem of the import-setting keys that group LOD levels; Expand writes the same text,
		// giving keys such as LODS_Sub2 or #prefix.LODS_Sub2.
		public const string kLODSettingsShortcut = "LODS";

		public const string kLODSettingShortcut = "LOD";

		// Suffix value, taken from a SUF:CHARACTER key segment, that sends an LOD entry to the
		// character LOD post-processor instead of the regular one.
		private const string kCharacterLODSettingsSuffix = "CHARACTER";

		// Key name marking surface settings; ParseLOD accepts a Surface segment without consuming
		// the queue, so module, material and suffix segments may still follow it.
		private const string kSurfaceSettingShortcut = "Surface";

		// Splits a JSON key on underscores and hands the segments to the array overload; the
		// outputs describe which asset variant the entry targets.
		private static bool ParseName(string key, out string name, out int lod, out Module module, out string moduleStr, out string material, out string suffix)
		{
			string[] entries = key.Split('_', StringSplitOptions.None);
			if (entries.Length == 0)
			{
				name = key;
				lod = 0;
				module = Module.Base;
				moduleStr = null;
				material = null;
				suffix = null;
				return false;
			}
			ParseName(entries, out name, out lod, out module, out moduleStr, out material, out suffix);
			return true;
		}

		// Runs the segments through a fixed pipeline of parsers held in a queue: name, LOD, module
		// type, material, suffix. Each segment goes to the parser at the head of the queue. A
		// parser that does not recognise its segment dequeues one more entry and passes the same
		// segment on to the next stage. Stages can therefore be skipped but never revisited, and
		// segments left after the queue empties are ignored.
		private static void ParseName(string[] entries, out string name, out int lod, out Module module, out string moduleStr, out string material, out string suffix)
		{
			string parsedName = string.Empty;
			int parsedLOD = 0;
			Module parsedModule = Module.Base;
			string parsedModuleStr = null;
			string parsedMaterial = null;
			string parsedSuffix = null;
			// Shared by the local functions below, which advance it as they fall through; this is
			// what stops later segments from reaching earlier stages.
			Queue<AssetUtils.ParseMethod> parseQueue = new Queue<AssetUtils.ParseMethod>();
			// The first segment is always taken as the name, but it is also fed to ParseLOD
			// without dequeuing, so a name like LOD2 sets both name and level while ParseLOD stays
			// queued for the second segment.
			void ParseName(string name)
			{
				parsedName = name;
				ParseLOD(name);
			}
			// For a name that is neither LODn nor Surface, this fall-through chain runs on the
			// name itself and consumes queue entries; if no stage recognises it, the queue ends up
			// empty and the remaining segments are ignored.
			void ParseLOD(string lod)
			{
				// Matches only LOD followed by a digit, and reads only that single digit, so LOD3
				// gives 3 and LOD12 gives 1.
				if (lod.Length > 3 && lod[0] == 'L' && lod[1] == 'O' && lod[2] == 'D' && char.IsDigit(lod[3]))
				{
					parsedLOD = CharUnicodeInfo.GetDecimalDigitValue(lod[3]);
				}
				else if (!(lod == "Surface"))
				{
					AssetUtils.ParseMethod parseMethod;
					parseQueue.TryDequeue(out parseMethod);
					ParseType(lod);
				}
			}
			void ParseType(string type)
			{
				// Three-letter prefix of a segment of at least four characters, e.g. Sub2 gives
				// Sub; shorter segments give an empty prefix.
				string typeName = ((type.Length < 4) ? string.Empty : type.Substring(0, 3));
				if (Constants.Asset.IsSubType(typeName))
				{
					// Set before the id is checked, so the raw segment still ends up in asset
					// names and keys when the id does not parse.
					parsedModuleStr = type;
					int value = -1;
					// The id is the text after the prefix, and * stands for id 0, so Sub* and Sub0
					// both select sub-module 0, while Ext7 selects extension 7.
					if (type[3] == '*' || int.TryParse(type.Substring(3), out value))
					{
						if (type[3] == '*')
						{
							value = 0;
						}
						// Only Sub and Ext change the module; any other prefix accepted by
						// IsSubType keeps Module.Base but still sets the module string.
						switch (typeName)
						{
						case "Sub":
							parsedModule = Module.Sub.SetSubId(value);
							break;
						case "Ext":
							parsedModule = Module.Extension.SetExtensionId(value);
							break;
						}
					}
					else
					{
						JSONImporter<Settings>.log.Warn("Could not parse " + type + " correctly");
					}
				}
				else
				{
					AssetUtils.ParseMethod parseMethod;
					parseQueue.TryDequeue(out parseMethod);
					ParseMaterial(type);
				}
			}
			void ParseMaterial(string material)
			{
				// The material is checked with a leading underscore added, the form it takes
				// inside asset names.
				if (Constants.Model.IsMaterialValid("_" + material))
				{
					parsedMaterial = material;
				}
				else
				{
					AssetUtils.ParseMethod parseMethod;
					parseQueue.TryDequeue(out parseMethod);
					ParseSuffix(material);
				}
			}
			void ParseSuffix(string suffix)
			{
				// Only a segment with exactly one colon and SUF before it counts, so SUF:CHARACTER
				// gives suffix CHARACTER, while SUF:A:B is rejected.
				string[] parts = suffix.Split(':', StringSplitOptions.None);
				if (parts.Length == 2 && parts[0] == "SUF")
				{
					parsedSuffix = parts[1];
				}
				else
				{
					AssetUtils.ParseMethod parseMethod;
					parseQueue.TryDequeue(out parseMethod);
				}
			}
			// The queue order fixes the order segments must follow in a key: name, LOD, module,
			// material, suffix.
			parseQueue.Enqueue(ParseName);
			parseQueue.Enqueue(ParseLOD);
			parseQueue.Enqueue(ParseType);
			parseQueue.Enqueue(ParseMaterial);
			parseQueue.Enqueue(ParseSuffix);
			// Example: for LOD1_Sub2, LOD1 sets name and level while ParseLOD stays queued. Sub2
			// then fails ParseLOD, which dequeues ParseType and parses it as sub-module 2 when
			// IsSubType accepts Sub. A third segment would start at ParseMaterial.
			for (int i = 0; i < entries.Length; i++)
			{
				AssetUtils.ParseMethod parseMethod;
				if (parseQueue.TryDequeue(out parseMethod))
				{
					parseMethod(entries[i]);
				}
			}
			name = parsedName;
			lod = parsedLOD;
			module = parsedModule;
			moduleStr = parsedModuleStr;
			material = parsedMaterial;
			suffix = parsedSuffix;
		}

		// Builds the asset-name pattern a setting applies to by appending module and material with
		// underscores, e.g. name tree, module string Sub2 and no material give tree_Sub2.
		private string GetAssetName(string name, Module module, string moduleStr, string material)
		{
			string assetName = name;
			if (moduleStr != null)
			{
				assetName = assetName + "_" + moduleStr;
			}
			if (material != null)
			{
				assetName = assetName + "_" + material;
			}
			return assetName;
		}

		// Imports one settings file. The import step is disposed when the method returns, and any
		// exception from the inherited Import is recorded in that step as a warning and becomes a
		// false result instead of propagating.
		public bool TryImport(string rootPath, string filePath, bool mergeWithAncestry, bool expand, ref Settings settings, FileReport report)
		{
			using ImportStep importStep = report.AddImportStep("Imported by " + GetType().Name + " [" + displayName + "]");
			rootPath = PathUtils.ToURI(rootPath);
			try
			{
				return Import(rootPath, filePath, false, expand, ref settings, report);
			}
			catch (Exception ex)
			{
				importStep.AddWarning($"Setting files failed to load. {ex}");
				return false;
			}
		}

		// Builds LOD, character LOD and Surface import settings from the keys of the parsed JSON
		// object and binds each to the asset pattern it targets; returns true if any helper
		// changed the settings.
		protected override bool Expand(ProxyObject settingsProxy, string mappingPrefix, bool expand, ref Settings settings, ReportBase report)
		{
			bool changed = false;
			// With a mapping prefix the keys are qualified, e.g. prefix tree gives #tree.LODS;
			// without one they stay bare, like LODS.
			string keyPrefix = (string.IsNullOrEmpty(mappingPrefix) ? string.Empty : ("#" + mappingPrefix + "."));
			// Pattern the derived settings are mapped to: the prefix itself when given, otherwise
			// * for asset-catalog imports or the main asset name for the rest.
			string ruleName = (string.IsNullOrEmpty(mappingPrefix) ? (settings.IsAssetCatalogImport() ? "*" : settings.mainAsset) : mappingPrefix);
			foreach (KeyValuePair<string, Variant> item in settingsProxy)
			{
				// Entries whose name starts with neither LOD nor Surface produce nothing here.
				if (ParseName(item.Key, out var name, out var lod, out var module, out var moduleStr, out var material, out var suffix))
				{
					if (name.StartsWith("LOD"))
					{
						// A missing or non-CHARACTER suffix selects the regular LOD
						// post-processor; SUF:CHARACTER selects the character one below.
						if (string.IsNullOrEmpty(suffix) || !suffix.Equals("CHARACTER"))
						{
							LODPostProcessor.PostProcessSettings.LODLevelSettings setting = JSON.MakeInto<LODPostProcessor.PostProcessSettings.LODLevelSettings>(item.Value);
							// All levels of one module and material share this key, so LOD0_Sub2
							// and LOD1_Sub2 both become levels under LODS_Sub2.
							string expression = keyPrefix + "LODS";
							if (moduleStr != null)
							{
								expression = expression + "_" + moduleStr;
							}
							if (material != null)
							{
								expression = expression + "_" + material;
							}
							// The helper is called before || changed, so it runs even after an
							// earlier entry already set changed. Because changed accumulates over
							// entries, the mapping below is also added when this entry was skipped
							// but an earlier one changed the settings.
							changed = ExpandLODSettings(expression, lod, setting, ref settings, report) || changed;
							if (changed)
							{
								changed = ExpandAssetMapping(GetAssetName(ruleName, module, moduleStr, material), new List<string> { expression }, ref settings, report) || changed;
							}
						}
						else if (suffix.Equals("CHARACTER"))
						{
							// Same key layout as the regular LOD branch, but the levels go into
							// CharacterLODPostProcessor settings; a key already holding regular
							// LOD settings is refused by the helper.
							CharacterLODPostProcessor.PostProcessSettings.LODLevelSettings setting = JSON.MakeInto<CharacterLODPostProcessor.PostProcessSettings.LODLevelSettings>(item.Value);
							string expression = keyPrefix + "LODS";
							if (moduleStr != null)
							{
								expression = expression + "_" + moduleStr;
							}
							if (material != null)
							{
								expression = expression + "_" + material;
							}
							changed = ExpandCharacterLODSettings(expression, lod, setting, ref settings, report) || changed;
							if (changed)
							{
								changed = ExpandAssetMapping(GetAssetName(ruleName, module, moduleStr, material), new List<string> { expression }, ref settings, report) || changed;
							}
						}
					}
					// Checked separately from the LOD branch. A Surface entry replaces existing
					// surface settings of the same type under its key, with a warning.
					if (name.StartsWith("Surface"))
					{
						SurfacePostProcessor.PostProcessSettings setting = JSON.MakeInto<SurfacePostProcessor.PostProcessSettings>(item.Value);
						string expression = keyPrefix + "Surface";
						if (moduleStr != null)
						{
							expression = expression + "_" + moduleStr;
						}
						if (material != null)
						{
							expression = expression + "_" + material;
						}
						changed = ExpandImportSettings(expression, setting, ref settings, report) || changed;
						if (changed)
						{
							// The same surface settings are mapped to the asset name and to its
							// _LOD1 and _LOD2 variants, e.g. tree_Sub2, tree_Sub2_LOD1 and
							// tree_Sub2_LOD2.
							changed = ExpandAssetMapping(GetAssetName(ruleName, module, moduleStr, material), new List<string> { expression }, ref settings, report) || changed;
							changed = ExpandAssetMapping(GetAssetName(ruleName, module, moduleStr, material) + "_LOD1", new List<string> { expression }, ref settings, report) || changed;
							changed = ExpandAssetMapping(GetAssetName(ruleName, module, moduleStr, material) + "_LOD2", new List<string> { expression }, ref settings, report) || changed;
						}
					}
				}
			}
			// Defaults come after the file's own entries, so where both share a pattern, the
			// file's settings come first in the merged list.
			if (expand)
			{
				changed = Expand(ref settings, report) || changed;
			}
			return changed;
		}

		// Adds the built-in pattern table: one set for regular imports and a separate,
		// character-oriented set for asset-catalog imports. Patterns repeat and ExpandAssetMapping
		// merges them. In the regular branch, * ends up with #default.Geometry,
		// #defaultSkin.Geometry, #emissive.Model and #default.Surface, in that order.
		public static bool Expand(ref Settings settings, ReportBase report)
		{
			bool changed = false;
			if (!settings.IsAssetCatalogImport())
			{
				// The order of these calls sets the order of settings inside each merged list;
				// moving a call changes that order for its pattern.
				changed = ExpandAssetMapping("*", new List<string> { "#default.Geometry" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*", new List<string> { "#defaultSkin.Geometry" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Tree}*", new List<string> { "#wind.Geometry", "#impostor.Geometry" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{Model}", new List<string> { "#default.Model" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Interior}{Model}", new List<string> { "#interiorMap.Model" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*", new List<string> { "#emissive.Model" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*", new List<string> { "#default.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Interior}", new List<string> { "#interiorMap.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Glass}", new List<string> { "#defaultTransparentDoubleSided.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Gra", new List<string> { "#grass.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Clt", new List<string> { "#cloth.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Tree}*#0", new List<string> { "#vegetationBranches.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Tree}*#1", new List<string> { "#vegetationLeaves.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Base", new List<string> { "#base.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Wat", new List<string> { "#waterGeneric.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Was", new List<string> { "#waterStream.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{Texture}", new List<string> { "#default.Texture" }, ref settings, report) || changed;
				// This pattern is mapped again further down, so its list becomes
				// #alphaDetect.Texture followed by #bakingMap.Texture.
				changed = ExpandAssetMapping("*{_BaseColor}{Texture}", new List<string> { "#alphaDetect.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_BakeEmissive}{Texture}", new List<string> { "#alphaDetect.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Normal}{Texture}", new List<string> { "#normalMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_MaskMap{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_ControlMask{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_MainTex{Texture}", new List<string> { "#defaultRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_WorldspaceBaseColor}{Texture}", new List<string> { "#defaultRepeat.Texture", "#alphaDetect.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_WorldspaceNormal}{Texture}", new List<string> { "#normalMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_WorldspaceMaskMap{Texture}", new List<string> { "#linearMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Emissive{Texture}", new List<string> { "#default.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_BakeEmissive}{Texture}", new List<string> { "#bakingMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_WindFlutterMap{Texture}", new List<string> { "#bakingMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Tracks{_BaseColor}{Texture}", new List<string> { "#defaultRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Tracks{_Normal}{Texture}", new List<string> { "#normalMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Tracks_MaskMap{Texture}", new List<string> { "#linearMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Tracks_ControlMask{Texture}", new List<string> { "#linearMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Glass}{Texture}", new List<string> { "#defaultRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Glass}{_Normal}{Texture}", new List<string> { "#normalMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Glass}_MaskMap{Texture}", new List<string> { "#linearMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Base{_BaseColor}{Texture}", new List<string> { "#defaultRepeat.Texture", "#alphaDetect.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Base{_Normal}{Texture}", new List<string> { "#normalMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Base_MaskMap{Texture}", new List<string> { "#linearMapRepeat.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Base_ControlMask{Texture}", new List<string> { "#linearMapRepeat.Texture" }, ref settings, report) || changed;
				// Each shared asset links a pattern and slot key to a texture file name; every
				// call overwrites whatever the settings already hold for that key, including a
				// value read from the file.
				changed = ExpandSharedAsset("*Industrial*{_Interior}{Model}/_InteriorAtlas", "Industrial01_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*Office*{_Interior}{Model}/_InteriorAtlas", "Office01_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*ResidentialHigh*{_Interior}{Model}/_InteriorAtlas", "ResidentialHigh01_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*ResidentialLow*{_Interior}{Model}/_InteriorAtlas", "ResidentialLow01_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*CommercialHigh*{_Interior}{Model}/_InteriorAtlas", "CommercialHigh01_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*CommercialLow*{_Interior}{Model}/_InteriorAtlas", "CommercialLow01_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*{_Interior}{Model}/_InteriorAtlas", "Default_InteriorAtlas.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*{_Interior}{Model}/_BaseColorMap", "OfficeDecoration_BaseColor.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*{_Interior}{Model}/_MaskMap", "OfficeDecoration_MaskMap.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*{_Interior}{Model}/_NormalMap", "OfficeDecoration_Normal.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*Residential*{_Interior}{Model}/_BaseColorMap", "ResidentialDecoration_BaseColor.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*Residential*{_Interior}{Model}/_MaskMap", "ResidentialDecoration_MaskMap.png", ref settings, report) || changed;
				changed = ExpandSharedAsset("*Residential*{_Interior}{Model}/_NormalMap", "ResidentialDecoration_Normal.png", ref settings, report) || changed;
			}
			else
			{
				// Asset-catalog imports get no shared assets, and their catch-all * rule is added
				// last, after the name-specific rules.
				changed = ExpandAssetMapping("*{Model}", new List<string> { "#default.Model" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{Texture}", new List<string> { "#default.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_BaseColor}{Texture}", new List<string> { "#alphaDetect.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_BakeEmissive}{Texture}", new List<string> { "#alphaDetect.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_Normal}{Texture}", new List<string> { "#normalMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_MaskMap{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_ControlMask{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*avatar_model{Model}", new List<string> { "#ddmoEyes.Model" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Emissive{Texture}", new List<string> { "#default.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*{_BakeEmissive}{Texture}", new List<string> { "#bakingMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_cavity{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_normal{Texture}", new List<string> { "#normalMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_micronormal{Texture}", new List<string> { "#normalMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_rough{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_spec{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_trans{Texture}", new List<string> { "#linearMap.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*Cull*{Texture}", new List<string> { "#mipBias.Texture" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Hair*", new List<string> { "#hairApproximateDyed.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Beard*", new List<string> { "#hairApproximateDyed.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Goatee*", new List<string> { "#hairApproximateDyed.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Mustache*", new List<string> { "#hairApproximateDyed.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Headphones*", new List<string> { "#characterGeneric.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Sunglasses*", new List<string> { "#characterGeneric.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_Sunglasses*Lenses*", new List<string> { "#characterSunglassesLenses.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_*Helmet*", new List<string> { "#characterGeneric.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*_*Helmet*Visor*", new List<string> { "#characterGenericTransparent.Surface" }, ref settings, report) || changed;
				changed = ExpandAssetMapping("*", new List<string> { "#default.Geometry", "#default.Surface", "#emissive.Model" }, ref settings, report) || changed;
			}
			// Runs after every mapping has been added, so the cached patterns cover the whole
			// table; it runs in both branches, even when nothing changed.
			settings.CacheRegexPatterns();
			return changed;
		}

		// Stores path under name, creating the dictionary when absent. Reports a change only when
		// the name is new or its path differs, but always writes the value.
		private static bool ExpandSharedAsset(string name, string path, ref Settings settings, ReportBase report)
		{
			bool result = false;
			if (settings.sharedAssets == null)
			{
				settings.sharedAssets = new Dictionary<string, string> { { name, path } };
				result = true;
			}
			else
			{
				if (settings.sharedAssets.TryGetValue(name, out var value))
				{
					if (value != path)
					{
						result = true;
					}
				}
				else
				{
					result = true;
				}
				settings.sharedAssets[name] = path;
			}
			return result;
		}

		// Binds a pattern to a list of import-setting keys. A new pattern stores the passed list
		// object itself, so later merges into it change that list. An existing pattern gets only
		// the items it lacks, appended in order, and returns true only if something was added.
		// Example: * holding [#default.Geometry] merged with [#default.Geometry] returns false.
		public static bool ExpandAssetMapping(string expression, List<string> importSettings, ref Settings settings, ReportBase report)
		{
			bool result = false;
			if (settings.assetMapping == null)
			{
				settings.assetMapping = new Dictionary<string, List<string>> { { expression, importSettings } };
				result = true;
			}
			else if (settings.assetMapping.TryGetValue(expression, out var value))
			{
				foreach (string item in importSettings)
				{
					if (!value.Contains(item))
					{
						value.Add(item);
						result = true;
					}
				}
			}
			else
			{
				settings.assetMapping.Add(expression, importSettings);
				result = true;
			}
			return result;
		}

		// Stores one setting under expression. An existing entry of type T is replaced with a
		// warning; an entry of another type is kept, a warning is logged and false is returned.
		private static bool ExpandImportSettings<T>(string expression, T setting, ref Settings settings, ReportBase report) where T : ISettings
		{
			bool result = false;
			if (settings.importSettings == null)
			{
				settings.importSettings = new Dictionary<string, ISettings> { { expression, setting } };
				result = true;
			}
			else if (settings.importSettings.TryGetValue(expression, out var value))
			{
				if (value is T)
				{
					report.AddWarning("Overriding existing setting for " + expression);
					settings.importSettings[expression] = setting;
					result = true;
				}
				else
				{
					report.AddWarning(string.Format("Import setting {0} is of different type than existing importSettings entry {1}. Skipping...", typeof(T), value.GetType().Name));
				}
			}
			else
			{
				settings.importSettings.Add(expression, setting);
				result = true;
			}
			return result;
		}

		// Adds one LOD level to the LOD post-process settings under key, creating them and the
		// importSettings dictionary when absent; existing settings are modified in place. Levels
		// are named LOD plus the index, so index 2 gives LOD2. A level that already exists is not
		// replaced: the call warns and returns false, as it also does for a key holding another
		// settings type.
		private bool ExpandLODSettings(string key, int index, LODPostProcessor.PostProcessSettings.LODLevelSettings setting, ref Settings settings, ReportBase report)
		{
			LODPostProcessor.PostProcessSettings postProcessSettings = new LODPostProcessor.PostProcessSettings
			{
				levels = new Dictionary<string, LODPostProcessor.PostProcessSettings.LODLevelSettings>()
			};
			if (settings.importSettings != null)
			{
				if (settings.importSettings.TryGetValue(key, out var value))
				{
					if (value is LODPostProcessor.PostProcessSettings existingSettings)
					{
						postProcessSettings = existingSettings;
						if (postProcessSettings.levels == null)
						{
							postProcessSettings.levels = new Dictionary<string, LODPostProcessor.PostProcessSettings.LODLevelSettings>();
						}
					}
					else
					{
						report.AddWarning("Import setting LODS is of different type than existing importSettings entry. Skipping...");
						return false;
					}
				}
			}
			else
			{
				settings.importSettings = new Dictionary<string, ISettings>();
			}
			string levelKey = "LOD" + index;
			if (!postProcessSettings.levels.TryAdd(levelKey, setting))
			{
				report.AddWarning("Import setting LODS for " + key + " already exists in importSettings. Skipping...");
				return false;
			}
			// Stores newly created settings; for existing ones it writes back the same object.
			settings.importSettings[key] = postProcessSettings;
			return true;
		}

		// Same steps as ExpandLODSettings but for CharacterLODPostProcessor settings, so one key
		// can hold only one of the two kinds.
		private bool ExpandCharacterLODSettings(string key, int index, CharacterLODPostProcessor.PostProcessSettings.LODLevelSettings setting, ref Settings settings, ReportBase report)
		{
			CharacterLODPostProcessor.PostProcessSettings postProcessSettings = new CharacterLODPostProcessor.PostProcessSettings
			{
				levels = new Dictionary<string, CharacterLODPostProcessor.PostProcessSettings.LODLevelSettings>()
			};
			if (settings.importSettings != null)
			{
				if (settings.importSettings.TryGetValue(key, out var value))
				{
					if (value is CharacterLODPostProcessor.PostProcessSettings existingSettings)
					{
						postProcessSettings = existingSettings;
						if (postProcessSettings.levels == null)
						{
							postProcessSettings.levels = new Dictionary<string, CharacterLODPostProcessor.PostProcessSettings.LODLevelSettings>();
						}
					}
					else
					{
						report.AddWarning("Import setting LODS is of different type than existing importSettings entry. Skipping...");
						return false;
					}
				}
			}
			else
			{
				settings.importSettings = new Dictionary<string, ISettings>();
			}
			string levelKey = "LOD" + index;
			if (!postProcessSettings.levels.TryAdd(levelKey, setting))
			{
				report.AddWarning("Import setting LODS for " + key + " already exists in importSettings. Skipping...");
				return false;
			}
			settings.importSettings[key] = postProcessSettings;
			return true;
		}
	}
}
