using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using TheBrain.Sys.Logging;

using VulcanShared;
using VulcanShared.Commands;

using Venus;

#nullable disable

namespace Norvanex.Services;

/// <summary>
/// Central menu icon lookup. The icon assigned to each command is read from the embedded
/// MenusAndIconsConfig.json and resolved against the codepoints of the bundled Font Awesome
/// CSS, then rendered to a template icon file. Commands or icon names that cannot be
/// resolved return null and show no icon.
/// </summary>
public static class MenuIconCatalog
{
   private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.MenuIconCatalog");

   // Matches a per-icon CSS rule such as `.fa-name { --fa: "\f00c"` and captures the icon
   // name and its hexadecimal codepoint; `\s*` allows line breaks inside the rule.
   private static readonly Regex _cssIconRegex = new(@"\.fa-([a-z0-9-]+)\s*\{\s*--fa:\s*""\\([0-9a-fA-F]+)""", RegexOptions.Compiled);

   // Matches a "rotate-90"/"rotate-180"/"rotate-270" modifier class, with or without
   // the "fa-" prefix; the rotation is applied by the renderer, not by a codepoint.
   private static readonly Regex _rotateModifierRegex = new(@"^(fa-)?rotate-(90|180|270)$", RegexOptions.Compiled);

   /// <summary>
   /// Built once on first use. If loading fails, the empty result stays for the rest of the process
   /// and no command gets an icon.
   /// </summary>
   private static readonly Lazy<Dictionary<string, string>> _iconNameByCommand = new(BuildIconNameByCommand);
   private static readonly Lazy<Dictionary<string, string>> _glyphByIconName = new(BuildGlyphByIconName);
   private static readonly HashSet<string> _kitPrefixes = new(StringComparer.Ordinal) { "fak", "fa-kit" };
   private static readonly HashSet<string> _brandPrefixes = new(StringComparer.Ordinal) { "fab", "fa-brands" };

   // Icons used in place of the one the config declares for a command.
   private static readonly Dictionary<string, string> _iconOverrides = new(StringComparer.Ordinal)
   {
      ["Thought.ToggleSelection"] = "square-check",
   };
   /// <summary>
   /// Guarded by locking on itself. Null entries mark values that did not resolve, so those are not
   /// resolved again.
   /// </summary>
   private static readonly Dictionary<string, string> _pathByIconValue = new(StringComparer.Ordinal);

   public static string GetIconPathForCommand(string commandId)
   {
      // Overrides are checked first and win over the config's icon for the same command.
      if (_iconOverrides.TryGetValue(commandId, out string overrideFaName))
         return RenderFromConfigValue(overrideFaName);

      if (_iconNameByCommand.Value.TryGetValue(commandId, out string faName))
         return RenderFromConfigValue(faName);

      return null;
   }

   public static string GetIconPathForIconName(string faName)
   {
      return RenderFromConfigValue(faName);
   }

   // Resolves an icon value, possibly carrying several space-separated Font Awesome
   // classes (e.g. "fas fa-square-plus" or "fab fa-github"), to a rendered
   // template-icon path. Results, including null, are cached; a cached path whose
   // file no longer exists is resolved again.
   private static string RenderFromConfigValue(string iconValue)
   {
      // The lock is held across Resolve, so each value is resolved and rendered once while other
      // lookups wait.
      lock (_pathByIconValue)
      {
         if (_pathByIconValue.TryGetValue(iconValue, out string existingPath))
         {
            if (existingPath == null || File.Exists(existingPath))
               return existingPath;
         }

         string resolvedPath = Resolve(iconValue);
         _pathByIconValue[iconValue] = resolvedPath;
         return resolvedPath;
      }
   }

   private static string Resolve(string iconValue)
   {
      var parts = iconValue.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

      // Peel off any rotate-N modifier class before resolving the icon name itself,
      // since it is a transform applied by the renderer, not part of the icon's codepoint.
      int rotateDegrees = 0;
      // Walking backwards keeps RemoveAt from skipping entries. If several rotate classes appear,
      // the one nearest the front wins: "fa-x fa-rotate-90 rotate-180" yields 90.
      for (int i = parts.Count - 1; i >= 0; i--)
      {
         Match rm = _rotateModifierRegex.Match(parts[i]);
         if (rm.Success)
         {
            // The regex admits only 90, 180 or 270, so this parse cannot fail.
            rotateDegrees = int.Parse(rm.Groups[2].Value);
            parts.RemoveAt(i);
         }
      }

      // The last class is the icon name; its "fa-" prefix is stripped, and a leading
      // class, if any, selects the font family.
      if (parts.Count == 0)
         return null;

      // Only the last remaining class is the icon name; classes between the first and the last are
      // ignored.
      string name = parts[^1];
      if (name.StartsWith("fa-", StringComparison.Ordinal))
         name = name[3..];

      // Only the first class is tested as a family prefix. A lone class, or any other prefix,
      // falls back to regular-then-solid lookup.
      string prefix = parts.Count > 1 ? parts[0] : null;
      bool isKit = prefix != null && _kitPrefixes.Contains(prefix);
      bool isBrand = prefix != null && _brandPrefixes.Contains(prefix);

      // Names are matched ordinally; the CSS regex only captures lowercase names, so a mixed-case
      // name never matches.
      if (!_glyphByIconName.Value.TryGetValue(name, out string glyph))
         return null;

      return MenuGlyphIconRenderer.GetOrRender(name, glyph, isBrand, isKit, rotateDegrees);
   }

   private static Dictionary<string, string> BuildIconNameByCommand()
   {
      Dictionary<string, string> result = new(StringComparer.Ordinal);
      try
      {
         // MenusAndIconsConfig.json is embedded in the VulcanShared assembly.
         Assembly assembly = typeof(VulcanShared.Commands.VulcanCommandManager).Assembly;
         using Stream stream = assembly.GetManifestResourceStream("VulcanShared.Resources.MenusAndIconsConfig.json");
         if (stream == null)
         {
            logger.Error(LogMessage.Create("MenusAndIconsConfig.json embedded resource not found for menu icons."));
            return result;
         }

         MenusAndIconsInfo config = MenuAndIconInfoSerializer.ReadMenusAndIconsConfigFile(stream);
         if (config.Icons != null)
         {
            foreach (IconDefinition icon in config.Icons)
            {
               // Entries with an empty id or icon are skipped, and a repeated id keeps the later
               // entry.
               if (!string.IsNullOrEmpty(icon.Id) && !string.IsNullOrEmpty(icon.Icon))
                  result[icon.Id] = icon.Icon;
            }
         }
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create("Failed to load menu icon assignments: " + ex.Message));
      }
      return result;
   }

   // Reads the icon-name-to-codepoint table from the Font Awesome CSS files in the
   // app's Resources folder; the first definition of a name wins.
   private static Dictionary<string, string> BuildGlyphByIconName()
   {
      Dictionary<string, string> result = new(StringComparer.Ordinal);
      // Order matters: with first-definition-wins, a name present in both files takes its
      // codepoint from fontawesome-all.css.
      foreach (string cssFile in new[] { "fontawesome-all.css", "fontawesome-custom-icons.css" })
      {
         try
         {
            string cssPath = Path.Combine(AppContext.BaseDirectory, "Resources", cssFile);
            if (!File.Exists(cssPath))
            {
               logger.Error(LogMessage.Create("Font Awesome CSS not found for menu icon codepoints: " + cssPath));
               // A missing file only skips that file; names from the other file are still loaded.
               continue;
            }

            string css = File.ReadAllText(cssPath);
            foreach (Match m in _cssIconRegex.Matches(css))
            {
               string name = m.Groups[1].Value;
               if (result.ContainsKey(name))
                  continue;

               // An over-long hex value or a code point that ConvertFromUtf32 rejects throws. That
               // abandons the rest of this file but keeps the names already added.
               int codepoint = int.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
               result[name] = char.ConvertFromUtf32(codepoint);
            }
         }
         catch (Exception ex)
         {
            logger.Error(LogMessage.Create("Failed to parse Font Awesome codepoints from " + cssFile + ": " + ex.Message));
         }
      }
      return result;
   }
}
