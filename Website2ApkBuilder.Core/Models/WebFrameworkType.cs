namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// None (static HTML) has value 0; inserting members earlier shifts every later value.
/// </summary>
public enum WebFrameworkType { None, Unknown, ViteReact, ViteVue, ViteSvelte, ViteGeneric, React, Vue, Angular, NextExport, Nuxt }
