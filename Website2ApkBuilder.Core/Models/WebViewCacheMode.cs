/*
 * WebView cache modes; Default is 0, matching an unset field's value.
 */
namespace Website2ApkBuilder.Core.Models;

public enum WebViewCacheMode { Default, CachedLoadElseNetwork, NoCache }
