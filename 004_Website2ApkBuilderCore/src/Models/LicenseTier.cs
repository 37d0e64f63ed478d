namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// Free has value 0, so an unset tier defaults to Free.
/// </summary>
public enum LicenseTier { Free, Pro }
