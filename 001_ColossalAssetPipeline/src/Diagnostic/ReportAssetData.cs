/*
 * Immutable snapshot of an addressable asset's path, size, guid and type plus a generated flag,
 * stored by AssetData and printed in the report's Details section.
 */
using System;

namespace Colossal.AssetPipeline.Diagnostic
{
    public readonly struct ReportAssetData : Report.IAddressableAsset
    {
        public readonly string path;
        public readonly long size;
        public readonly Hash128 guid;
        public readonly Type type;
        public readonly bool generated;

        public ReportAssetData(Report.IAddressableAsset data, bool generated)
        {
            path = data.path;
            size = data.size;
            guid = data.guid;
            type = data.type;
            this.generated = generated;
        }

        /// <summary>
        /// Explicit implementations expose the public fields through the interface properties,
        /// which fields alone cannot satisfy.
        /// </summary>
        string Report.IFile.path => path;
        long Report.IFile.size => size;
        Hash128 Report.IAddressableAsset.guid => guid;
        Type Report.IAddressableAsset.type => type;

        public override string ToString()
        {
            string gen = string.Empty;
            if (generated) gen = " [GENERATED]";
            // A null type leaves the part before the colon empty; generated entries get a
            // [GENERATED] tag.
            return $"{type?.Name}:{guid}{gen} - {path} - {FormatUtils.FormatBytes(size)}";
        }
    }
}
