/*
 * Build variants; Debug is 0, so default(BuildVariant) yields Debug.
 */
namespace Website2ApkBuilder.Core.Models;

public enum BuildVariant { Debug, Release }
