namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// Physical has value 0 and is therefore the default of an unset field.
/// </summary>
public enum AndroidDeviceType { Physical, Emulator }
