/*
 * Signing modes; TestKey is 0, the value of an unset field.
 */
namespace Website2ApkBuilder.Core.Models;

public enum SigningMode { TestKey, CustomRelease, PlayReleaseAab }
