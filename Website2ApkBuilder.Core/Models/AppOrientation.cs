/*
 * Screen orientation choices; AutoRotate is 0, the default for unset values.
 */
namespace Website2ApkBuilder.Core.Models;

public enum AppOrientation { AutoRotate, Portrait, Landscape }
