/*
 * Website source kinds; WebUrl is 0, so default values select it.
 */
namespace Website2ApkBuilder.Core.Models;

public enum WebsiteSourceType { WebUrl, LocalHtml }
