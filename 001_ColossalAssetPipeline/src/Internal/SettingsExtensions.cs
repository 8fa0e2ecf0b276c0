/*
 * Turns simple file-name patterns from import settings into anchored regular expressions, then
 * finds which settings apply to a given file name. FormatPattern expands '*' wildcards and brace
 * placeholders such as {Texture} or {_Normal} into alternation groups. Those groups are built once
 * from fixed suffix lists and from the extensions that the texture and model importers support.
 * GetMatchingValues tests a name against a list of pattern and settings pairs, gathers the
 * settings of every match and logs each test to a report.
 */
using Colossal.Logging;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;

namespace Colossal.AssetPipeline.Internal
{
    public static class SettingsExtensions
    {
        private static readonly ILog log = LogManager.GetLogger("AssetPipeline");
        private static string ReplaceSemantic(this string input, string semantic, string substitution) =>
            input.Replace(semantic, substitution);
        
        /// <summary>
        /// Example: if the texture importer reports .png and .tga, this becomes
        /// (?:\.png|\.tga|\.Texture), so {Texture} matches either extension or a literal .Texture.
        /// </summary>
        private static readonly string kTextureSubstitutionString = $"(?:{string.Join('|', ImporterCache.GetSupportedExtensions(typeof(TextureImporter))).Replace(".", @"\.")}|\\.Texture)";
        private static readonly string kModelSubstitutionString = $"(?:{string.Join('|', ImporterCache.GetSupportedExtensions(typeof(ModelImporter))).Replace(".", @"\.")}|\\.Model)";
        private static readonly string kNormalMapSubstitutionString = "(?:_Normal|_NormalMap)";
        private static readonly string kGlassSubstitutionString = "(?:_Gls|_Glm|_Glf)";
        /// <summary>
        /// Entries from both lists are joined as given, without escaping, so any regex characters
        /// in them act as regex syntax.
        /// </summary>
        private static readonly string kBakeEmissiveSubstitutionString = $"(?:{string.Join('|', Constants.Material.kEmissiveMaps)}|{string.Join('|', Constants.Material.kEmissiveMapIDs)})";
        private static readonly string kInteriorSubstitutionString = "(?:_Win|_Wim)";
        private static readonly string kBaseColorMapSubstitutionString = "(?:_BaseColor|_BaseColorMap)";
        private static readonly string kWorldspaceBaseColorMapSubstitutionString = "(?:_WorldspaceBaseColor|_WorldspaceBaseColorMap)";
        private static readonly string kWorldspaceNormalMapSubstitutionString = "(?:_WorldspaceNormal|_WorldspaceNormalMap)";
        /// <summary>
        /// The \w* forms let {_Tree} match any word that ends in Tree or Bush, such as OakTree.
        /// </summary>
        private static readonly string kTreeSubstitutionString = @"(?:TreeAdult|TreeChild|TreeDead|TreeElderly|TreeTeen|GreenBush|FlowerBush|\w*Tree|\w*Bush)";

        /// <summary>
        /// Example: Tree*.png becomes Tree*\.png, then Tree.*\.png, and finally ^Tree.*\.png$.
        /// Characters other than '.' and '*', such as '(' or '+', pass through unchanged and act as
        /// regex syntax.
        /// </summary>
        public static string FormatPattern(this string format)
        {
            // Dots are escaped before "*" becomes ".*", otherwise the dot added for the wildcard
            // would itself be escaped. Placeholders are replaced afterwards, so the substitution
            // strings, which escape their own dots, are not escaped twice.
            var formatted = format
                .Replace(".", @"\.")
                .Replace("*", ".*")
                .ReplaceSemantic("{_Glass}", kGlassSubstitutionString)
                .ReplaceSemantic("{_Normal}", kNormalMapSubstitutionString)
                .ReplaceSemantic("{_BaseColor}", kBaseColorMapSubstitutionString)
                .ReplaceSemantic("{Model}", kModelSubstitutionString)
                .ReplaceSemantic("{Texture}", kTextureSubstitutionString)
                .ReplaceSemantic("{_Interior}", kInteriorSubstitutionString)
                .ReplaceSemantic("{_BakeEmissive}", kBakeEmissiveSubstitutionString)
                .ReplaceSemantic("{_WorldspaceBaseColor}", kWorldspaceBaseColorMapSubstitutionString)
                .ReplaceSemantic("{_WorldspaceNormal}", kWorldspaceNormalMapSubstitutionString)
                .ReplaceSemantic("{_Tree}", kTreeSubstitutionString);
            
            return $"^{formatted}$";
        }
        
        /// <summary>
        /// Every pattern is tested in list order, not just the first one that matches. The settings
        /// of all matches are merged in first-seen order without repeats. Example: if A maps to [x,
        /// y] and B to [y, z] and both match, the result is [x, y, z]. When nothing matches, it
        /// returns false with an empty collection.
        /// </summary>
        public static bool GetMatchingValues<T>(this List<(string, List<T>)> dictionary, string name, out IReadOnlyCollection<T> settingNames, ReportBase report)
        {
            var matched = false;
            var results = new List<T>();
            
            foreach (var (pattern, settings) in dictionary)
            {
                report.AddMessage($"    Testing pattern {pattern}", Severity.Verbose);
                
                if (Regex.IsMatch(name, pattern))
                {
                    report.AddMessage($"    Pattern matched {pattern}", Severity.Verbose);
                    matched = true;
                    
                    foreach (var setting in settings)
                    {
                        // Contains uses default equality and scans the whole list, so repeated
                        // settings are dropped at a linear cost per setting.
                        if (!results.Contains(setting))
                        {
                            results.Add(setting);
                        }
                    }
                }
            }

            if (!matched)
            {
                report.AddMessage("    No patterns matched", Severity.Verbose);
            }
            
            settingNames = results;
            return matched;
        }
    }
}
