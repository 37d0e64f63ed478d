namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// BundledReady has value 0, so an unset status reads as ready rather than NotAvailable.
/// </summary>
public enum AdbAvailabilityStatus { BundledReady, ExternalSdkReady, SystemPathReady, NotAvailable }
