namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// Values follow declaration order; Apk is 0, so reordering changes stored numbers.
/// </summary>
public enum BuildFormat { Apk, Aab }
