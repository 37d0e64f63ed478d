/*
 * Two push providers; OneSignal is 0, so an unset value selects it.
 */
namespace Website2ApkBuilder.Core.Models;

public enum PushProvider { OneSignal, Firebase }
