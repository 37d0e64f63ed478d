namespace Website2ApkBuilder.Core.Models;

/// <summary>
/// StaticHtml has value 0; inserting members earlier shifts every later value.
/// </summary>
public enum WebFrameworkType { StaticHtml, Vite, React, Vue, Angular, NextJs, Nuxt, Svelte, Custom }
