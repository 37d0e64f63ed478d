namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// Unknown is last, so an unset field reads as Online, not Unknown.
/// </summary>
public enum AndroidDeviceState { Online, Unauthorized, Offline, NoPermissions, Unknown }
