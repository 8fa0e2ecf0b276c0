/*
 * Drives the surface post-processor on hand-built surfaces and checks which shader template it
 * settles on. SignWithBaseColor builds a quad whose UV range and base-colour alpha are chosen per
 * case. The first test goes through Run with settings that map the asset to a preset. The other
 * tests call Execute directly with a fresh Report. The cases cover a cutout chosen from settings
 * or from texels the UVs reach, glass and double-sided variants chosen from flags, and templates
 * that are kept as they are.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.PostProcessors;
using Unity.Mathematics;
using UnityEngine;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>The surface post-processor (template choice, alpha clip detection).</summary>
    public class SurfacePostProcessorTests
    {
        // A quad over u in [0, uMax], v in [0, 1] with a 4x4 base colour map whose right half (u > 0.5) has the given alpha.
        private static (ModelAsset, Surface) SignWithBaseColor(float uMax, byte rightAlpha, bool textureHasAlpha = true)
        {
            // Positions always cover the unit square, but the UVs stop at uMax, so with uMax 0.5
            // the mesh samples only the opaque left half of the texture.
            var quad = Model("Sign", new float2[] { new(0, 0), new(1, 0), new(1, 1), new(0, 1) }, new[] { 0, 1, 2, 0, 2, 3 },
                new float2[] { new(0, 0), new(uMax, 0), new(uMax, 1), new(0, 1) });
            // Texel columns 2 and 3 (u above 0.5) carry rightAlpha, and columns 0 and 1 stay fully
            // opaque.
            var texture = Texture("Sign_BaseColor", 4, 4, (x, y) => new Color32(200, 50, 50, x >= 2 ? rightAlpha : (byte)255));
            // The flag matters because the processor only scans textures marked as holding alpha,
            // as the fourth AlphaClip case shows.
            texture.hasAlpha = textureHasAlpha;
            var surface = new Surface("Sign", Constants.Material.Shader.kDefault);
            surface.AddProperty(Constants.Material.kBaseColorMap, texture);
            return (ModelAsset("Sign", quad), surface);
        }

        /// <summary>
        /// Each call gets a new Report, so no warnings or files carry over between cases.
        /// </summary>
        private static void Execute(SurfacePostProcessor.PostProcessSettings settings, ModelAsset model, Surface surface)
        {
            var report = new Report();
            var asset = report.AddAsset(surface.name);
            // When no model is given, a ModelAsset named after the surface fills the file slot,
            // which lets the template theory run without geometry.
            new SurfacePostProcessor().Execute(Context(settings), model, 0, surface, (report, asset, asset.AddFile(model ?? ModelAsset(surface.name)), report.AddAssetData(surface.name, typeof(Surface))));
        }

        /// <summary>
        /// The preset asks for double-sided and a smoothness value, and the right half of the
        /// texture has alpha 0, so the result combines cutout and double-sided. The _BumpMap
        /// property is expected to move to the normal-map slot.
        /// </summary>
        [Fact]
        public void SurfacePicksCutoutTemplateFromSettingsAndTexture()
        {
            var settings = Settings.GetDefault("Sign");
            settings.importSettings["signSurface"] = new SurfacePostProcessor.PostProcessSettings { doubleSided = true, floatProperties = new Dictionary<string, float> { ["_Smoothness"] = 0.5f } };
            settings.assetMapping = new Dictionary<string, List<string>> { ["Sign"] = new List<string> { "signSurface" } };
            // The mapping is expanded before Run reads the settings, so the "Sign" asset resolves
            // to the signSurface preset.
            SettingsImporter.Expand(ref settings, new Report());
            var (model, surface) = SignWithBaseColor(1, 0);
            var normal = Texture("Sign_Normal", 1, 1, (x, y) => new Color32(128, 128, 255, 255));
            surface.AddProperty("_BumpMap", normal);

            // Item1 of the result is the Report whose warning flag is checked below.
            var report = Run<SurfacePostProcessor>(settings, "Test", model, surface);

            Assert.Equal(SurfaceTemplates.DefaultCutoutDoubleSided, surface.template);
            Assert.Same(normal, surface.GetTextureProperty(Constants.Material.kNormalMap));
            Assert.False(surface.HasProperty("_BumpMap"));
            Assert.Equal(0.5f, surface.GetFloatProperty("_Smoothness"));
            Assert.False(report.Item1.hasWarnings);
            model.instance.models[0].Dispose();
            surface.Dispose();
        }

        /// <summary>
        /// Alpha 128 clips and 129 does not, so the clip threshold lies between the two. Texels the
        /// UVs never reach are ignored. A texture without the alpha flag is skipped. An alpha-mask
        /// property forces a cutout even on an opaque texture.
        /// </summary>
        [Theory]
        [InlineData(1f, 128, true, false, SurfaceTemplates.DefaultCutout)]
        [InlineData(1f, 129, true, false, SurfaceTemplates.Default)]     // faint transparency needs no clip
        [InlineData(0.5f, 0, true, false, SurfaceTemplates.Default)]     // the cut-out half is not mapped
        [InlineData(1f, 0, false, false, SurfaceTemplates.Default)]      // only textures known to hold alpha are looked at
        [InlineData(1f, 255, false, true, SurfaceTemplates.DefaultCutout)] // an alpha mask clips without looking
        public void AlphaClipComesFromTheMappedTexels(float uMax, byte rightAlpha, bool textureHasAlpha, bool alphaMask, string expected)
        {
            var (model, surface) = SignWithBaseColor(uMax, rightAlpha, textureHasAlpha);
            if (alphaMask)
                surface.AddProperty(Constants.Material.kAlphaMask, Texture("Sign_AlphaMask", 1, 1, (x, y) => default));
            Execute(SurfacePostProcessor.PostProcessSettings.GetDefault(), model, surface);
            Assert.Equal(expected, surface.template);
            model.instance.models[0].Dispose();
            surface.Dispose();
        }

        /// <summary>
        /// Alpha alone turns Default into glass, but alpha clip wins over glass. A glass template
        /// falls back to plain when alpha is not needed. CharacterDeformable gains a cutout
        /// variant. VegLeaves is kept whatever the flags say. A materialTemplate from settings
        /// replaces the template outright.
        /// </summary>
        [Theory]
        [InlineData("Default", true, false, false, null, SurfaceTemplates.DefaultGlass)]
        [InlineData("Default", true, false, true, null, SurfaceTemplates.DefaultGlassDoubleSided)]
        [InlineData("Default", true, true, false, null, SurfaceTemplates.DefaultCutout)]
        [InlineData("DefaultGlass", false, false, true, null, SurfaceTemplates.DefaultDoubleSided)]
        [InlineData(null, false, false, false, null, SurfaceTemplates.Default)]
        [InlineData("CharacterDeformable", false, true, false, null, SurfaceTemplates.CharacterDeformableCutout)]
        [InlineData("VegLeaves", false, true, true, null, "VegLeaves")]
        [InlineData("Default", false, true, false, "Windows", SurfaceTemplates.Windows)]
        public void TemplateFollowsTheFlagsUnlessAlreadyChosen(string template, bool alpha, bool alphaClip, bool doubleSided, string materialTemplate, string expected)
        {
            using var surface = new Surface("Panel", template);
            // The model is null, so Execute substitutes a placeholder and only the settings flags
            // and the starting template decide the result.
            Execute(new SurfacePostProcessor.PostProcessSettings { needsAlpha = alpha, needsAlphaClip = alphaClip, doubleSided = doubleSided, materialTemplate = materialTemplate }, null, surface);
            Assert.Equal(expected, surface.template);
        }
    }
}
