/*
 * Wraps a collected source asset as a report entry and reads its file size once, in the
 * constructor, so later size reads don't touch the disk. Equality and hashing use only the asset,
 * so two entries for the same asset match even if their sizes differ.
 */
using System;
using System.IO;
using Colossal.AssetPipeline.Collectors;

namespace Colossal.AssetPipeline.Diagnostic;

public readonly struct ReportFile : Report.IFile, IEquatable<ReportFile> {
    public readonly SourceAssetCollector.Asset asset;
    public readonly long size;

    public ReportFile(SourceAssetCollector.Asset asset) {
        this.asset = asset;
        // A missing file, or a null path (for which File.Exists returns false), gives size -1
        // instead of throwing.
        if (File.Exists(asset.path)) {
            var fileInfo = new FileInfo(asset.path);
            size = fileInfo.Length;
        } else {
            size = -1;
        }
    }

    string Report.IFile.path => asset.path;

    long Report.IFile.size => size;

    public bool Equals(ReportFile other) {
        return asset.Equals(other.asset);
    }

    public override bool Equals(object obj) {
        return obj is ReportFile other && Equals(other);
    }

    public override int GetHashCode() {
        return asset.GetHashCode();
    }

    public static bool operator ==(ReportFile left, ReportFile right) {
        return left.Equals(right);
    }

    public static bool operator !=(ReportFile left, ReportFile right) {
        return !left.Equals(right);
    }

    public override string ToString() {
        // The -1 marker means no file existed when the entry was built, so no byte count is
        // printed.
        if (size != -1) {
            return $"{asset.path} - {FormatUtils.FormatBytes(size)}";
        }

        return asset.path ?? "";
    }
}
