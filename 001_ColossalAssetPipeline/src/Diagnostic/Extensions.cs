/*
 * Adds one named import step to an asset report and shares that same step instance with the
 * related file report and asset data entries, so time and messages recorded on it show under each
 * owner.
 */
namespace Colossal.AssetPipeline.Diagnostic
{
    public static class Extensions
    {
        public static Report.ImportStep AddImportStep(this (Report, Report.Asset, Report.FileReport, Report.AssetData) report, string name)
        {
            var step = report.Item2.AddImportStep(name);
            // The file report and asset data may be null here, and then they are skipped.
            report.Item3?.AddImportStep(step);
            report.Item4?.AddImportStep(step);
            return step;
        }

        public static Report.ImportStep AddImportStep(this (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report, string name)
        {
            var step = report.Item2.AddImportStep(name);
            report.Item3.AddImportStep(step);
            foreach (var assetData in report.Item4)
                assetData.AddImportStep(step);
            return step;
        }
    }
}
