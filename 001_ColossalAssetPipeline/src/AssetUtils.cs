/*
 * Parses underscore-separated asset names into theme, asset name, level, lot size, sub or
 * extension module, LOD, material, suffix and extra fields, and reads whole files into native byte
 * buffers. ParseName splits the name and hands the segments to ParseNameWithSuffixes. It then
 * rebuilds a name from the parsed fields with ValidateFileName and throws when the rebuilt name
 * differs from the input, so a segment the parser could not place is reported rather than lost.
 * The set of recognised themes is static state that AddSupportedThemes can widen, and it affects
 * every later parse.
 */
using System;
using System.Collections.Generic;
using Colossal.Logging;
using Unity.Collections;

namespace Colossal.AssetPipeline {
  public static class AssetUtils {

    /// <summary>
    /// Seeded from Constants.Asset.kThemes; the theme handler in ParseNameWithSuffixes tests only
    /// the first name segment against it.
    /// </summary>
    private static HashSet<string> s_SupportedThemes = new HashSet<string>(Constants.Asset.kThemes);
    
    /// <summary>
    /// Adds to the static set used by all later parses; themes already present are ignored by the
    /// set union.
    /// </summary>
    public static void AddSupportedThemes(IEnumerable<string> themes)
    {
      s_SupportedThemes.UnionWith(themes);
    }

    /// <summary>
    /// Signature of one field handler in the parse queue; each call receives a single
    /// underscore-free segment.
    /// </summary>
    internal delegate void ParseMethod(string name);

    /// <summary>
    /// Segments are fed in order to a queue of handlers for theme, asset name, level, lot, Sub/Ext,
    /// LOD, material, suffix and extra. An optional handler that does not match dequeues the next
    /// handler and passes it the same segment, so skipped handlers are never revisited and fields
    /// must appear in that order. Example: House_L2_3x4, with House not a theme, gives asset name
    /// House, level 2 and lot (3,4).
    /// </summary>
    private static void ParseNameWithSuffixes(string name, string[] entries, out string theme, out string assetName,
        out int level, out Unity.Mathematics.int2 lotSize, out Module module, out int lod,
        out string material, out string suffix, out string extra)
    {
      // These defaults are the values ValidateFileName treats as absent: empty strings, level -1,
      // a zero lot, Module.Base and LOD 0.
      string parsedTheme = string.Empty;
      string parsedAssetName = name;
      int parsedLevel = -1;
      Unity.Mathematics.int2 parsedLotSize = Unity.Mathematics.int2.zero;
      Module parsedModule = Module.Base;
      int parsedLOD = 0;
      string parsedMaterial = string.Empty;
      string parsedSuffix = string.Empty;
      string parsedExtra = string.Empty;

      System.Collections.Generic.Queue<ParseMethod> parseQueue = new System.Collections.Generic.Queue<ParseMethod>();
      // The lambdas capture the parsed locals and the queue itself, which lets a handler that does
      // not match pull out the next handler and call it.
      parseQueue.Enqueue(theme => {
        if (s_SupportedThemes.Contains(theme)) {
          parsedTheme = theme;
          return;
        }
        parseQueue.TryDequeue(out var nextMethod);
        nextMethod(theme);
      });
      // Always consumes its segment, so the asset name is one segment: the first, or the second
      // when the first is a theme.
      parseQueue.Enqueue(assetName => {
        parsedAssetName = assetName;
      });
      parseQueue.Enqueue(level => {
        // Accepts only L followed by one digit, so levels run from 0 to 9; L0 is kept as level 0
        // because only -1 means absent.
        if (level.Length == 2 && level[0] == 'L' && char.IsDigit(level[1])) {
          parsedLevel = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(level[1]);
          return;
        }
        parseQueue.TryDequeue(out var nextMethod);
        nextMethod(level);
      });
      parseQueue.Enqueue(lot => {
        // Accepts only single-digit sizes such as 3x4; ValidateFileName writes the lot back only
        // when both parts are non-zero, so 0x4 fails the later check.
        if (lot.Length == 3 && char.IsDigit(lot[0]) && lot[1] == 'x' && char.IsDigit(lot[2])) {
          parsedLotSize.x = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(lot[0]);
          parsedLotSize.y = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(lot[2]);
          return;
        }
        parseQueue.TryDequeue(out var nextMethod);
        nextMethod(lot);
      });
      parseQueue.Enqueue(type => {
        // Segments shorter than five characters get an empty prefix; otherwise the first three
        // characters are tested and the rest must parse as an integer, or int.Parse throws.
        string typeName = type.Length >= 5 ? type.Substring(0, 3) : string.Empty;
        if (Constants.Asset.IsSubType(typeName)) {
          // Sub01 gives id 1; ValidateFileName pads ids to two digits, so Sub001 parses but fails
          // the rebuild check.
          int id = int.Parse(type.Substring(3));
          if (id == 0)
            throw new System.FormatException($"{type} sub/extension must start at 1");
          if (typeName == "Sub")
            parsedModule = Module.Sub.SetSubId(id);
          else if (typeName == "Ext")
            parsedModule = Module.Extension.SetExtensionId(id);
          return;
        }
        parseQueue.TryDequeue(out var nextMethod);
        nextMethod(type);
      });
      parseQueue.Enqueue(lod => {
        // Accepts LOD plus one digit; LOD0 parses to 0, which ValidateFileName omits, so a name
        // ending in _LOD0 fails validation.
        if (lod.Length == 4 && lod[0] == 'L' && lod[1] == 'O' && lod[2] == 'D' && char.IsDigit(lod[3])) {
          parsedLOD = System.Globalization.CharUnicodeInfo.GetDecimalDigitValue(lod[3]);
          return;
        }
        parseQueue.TryDequeue(out var nextMethod);
        nextMethod(lod);
      });
      parseQueue.Enqueue(material => { 
        // Material, suffix and extra keep a leading underscore so that ValidateFileName can append
        // them without adding a separator.
        var ma = "_" + material;
        if (Constants.Model.IsMaterialValid(ma)) {
          parsedMaterial = ma;
          return;
        }
        parseQueue.TryDequeue(out var nextMethod);
        nextMethod(material);
      });
      // Suffix and extra always consume their segment, so a chain of handlers that do not match
      // stops at the suffix at the latest.
      parseQueue.Enqueue(suffix => {
        parsedSuffix = "_" + suffix;
      });
      parseQueue.Enqueue(extra => {
        parsedExtra = "_" + extra;
      });

      // One handler is dequeued per segment. Once the queue is empty, further segments are ignored
      // here, the rebuilt name lacks them, and ParseName throws.
      for (int i = 0; i < entries.Length; i++)
      {
        ParseMethod method;
        if (parseQueue.TryDequeue(out method))
        {
          method(entries[i]);
        }
      }
      
      assetName = parsedAssetName;
      theme = parsedTheme;
      level = parsedLevel;
      lotSize = parsedLotSize;
      module = parsedModule;
      lod = parsedLOD;
      material = parsedMaterial;
      suffix = parsedSuffix;
      extra = parsedExtra;
    }
    
    /// <summary>
    /// Rebuilds the canonical name from the parsed fields in parsing order and returns whether it
    /// equals the input; the rebuilt string is also returned for the error message.
    /// </summary>
    private static bool ValidateFileName(string name,
        string theme, string assetName, int level, Unity.Mathematics.int2 lotSize, Module module, int lod,
        string material, string suffix, string extra, out string reconstructedName)
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      if (theme != string.Empty)
      {
        sb.Append(theme);
        sb.Append('_');
      }
      sb.Append(assetName);
      if (level != -1) {
        sb.Append("_L");
        sb.Append(level);
      }
      // math.all requires both components to be non-zero before the lot is written.
      if (Unity.Mathematics.math.all(lotSize != Unity.Mathematics.int2.zero)) {
        sb.Append('_');
        sb.Append(lotSize.x);
        sb.Append('x');
        sb.Append(lotSize.y);
      }
      if (module != Module.Base)
      {
        sb.Append('_');
        if (module.IsSub()) {
          sb.Append("Sub");
          // Id 1 becomes 01; ids of 100 or more are written unpadded.
          sb.Append(module.GetSubId().ToString().PadLeft(2, '0'));
        } else if (module.IsExtension()) {
          sb.Append("Ext");
          sb.Append(module.GetExtensionId().ToString().PadLeft(2, '0'));
        }
      }
      if (lod > 0) {
        sb.Append("_LOD");
        sb.Append(lod);
      }
      if (material != string.Empty)
        sb.Append(material);
      if (suffix != string.Empty)
        sb.Append(suffix);
      if (extra != string.Empty)
        sb.Append(extra);
      reconstructedName = sb.ToString();
      return name == reconstructedName;
    }

    public static void ParseName(string name, out string theme, out string assetName,
        out int level, out Unity.Mathematics.int2 lotSize, out Module module, out int lod,
        out string material, out string suffix)
    {
      // StringSplitOptions.None keeps empty segments, so consecutive underscores reach the
      // handlers as empty strings.
      string[] entries = name.Split('_', StringSplitOptions.None);
      if (entries.Length == 0) {
        theme = string.Empty;
        assetName = name;
        level = -1;
        lotSize = Unity.Mathematics.int2.zero;
        module = Module.Base;
        lod = 0;
        material = string.Empty;
        suffix = string.Empty;
        return;
      }

      string extra;
      // extra is parsed and validated but not returned to the caller.
      ParseNameWithSuffixes(name, entries, out theme, out assetName, out level, out lotSize, out module, out lod, out material, out suffix, out extra);

      // Throws FormatException, listing every parsed field, whenever the rebuilt name differs from
      // the input.
      if (!ValidateFileName(name, theme, assetName, level, lotSize, module, lod, material, suffix, extra, out string reconstructedName))
      {
        throw new FormatException($"Parsing of '{name}' failed: '{reconstructedName}' Result=(theme:'{theme}' assetName:'{assetName}' level:'{level}' lotSize:'{lotSize}' module:'{module}' lod:'{lod}' material:'{material}' suffix:'{suffix}' extra:'{extra}')");
      }
    }
    
    public static NativeArray<byte> ReadFileIntoNativeArray(string path)
    {
      // Opened read-only, with read sharing so other readers can open the file at the same time.
      using var fileStream = System.IO.LongFile.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
      long bytesToRead = fileStream.Length;
      // NativeArray lengths are int, so files longer than int.MaxValue bytes are rejected before
      // allocating.
      if (bytesToRead > int.MaxValue) {
        throw new System.IO.IOException($"File {path} length greater than 2GB.");
      }

      // The allocation is persistent, so the caller owns the array and must dispose it.
      // Uninitialized memory is acceptable because the loop overwrites every byte before
      // returning; an empty file returns a zero-length array.
      NativeArray<byte> nativeArray = new NativeArray<byte>((int)bytesToRead, Allocator.Persistent,
          NativeArrayOptions.UninitializedMemory);
      int bytesRead = 0;
      // Read may return fewer bytes than requested, so the loop keeps reading into the unfilled
      // tail; a return of 0 before the buffer is full means the file ended early.
      while (bytesToRead > 0) {
        int n = fileStream.Read(nativeArray.AsSpan().Slice(bytesRead, (int)bytesToRead));
        if (n == 0) {
          throw new System.IO.EndOfStreamException($"Read beyond end of file of {path}");
        }

        bytesRead += n;
        bytesToRead -= n;
      }

      return nativeArray;
    }
  }
}
