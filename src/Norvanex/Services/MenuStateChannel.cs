/*
 * Plain data types with no behavior that describe menu state. A snapshot holds per-command item
 * states, named dynamic item lists and focus details, and a registration holds command and list
 * ids grouped by how they are handled.
 */
using System.Collections.Generic;

using Deku.Services;
using TheBrain.Sys;
using TheBrain.Sys.Logging;

#nullable disable

namespace Norvanex.Services;

public class MenuStateSnapshot
{
   /// <summary>
   /// Has no initializer, so it stays null unless assigned, unlike Items.
   /// </summary>
   public Dictionary<string, List<DynamicMenuItem>> Lists { get; set; }

   public List<MenuItemState> Items { get; set; } = new();

   public string FocusKind { get; set; }

   /// <summary>
   /// Nullable, so an unset value stays distinct from false.
   /// </summary>
   public bool? HasSelection { get; set; }
}

public class DynamicMenuItem
{
   public string Id { get; set; } = string.Empty;

   public string Label { get; set; } = string.Empty;

   public bool Enabled { get; set; } = true;

   public bool Checked { get; set; }

   public string IconPath { get; set; }

   public string Signature { get; set; }

   public string RenderedImagePath { get; set; }

   public string RenderedSignature { get; set; }
}

public class MenuRegistration
{
   public List<string> CommandIds { get; set; } = new();

   public List<string> DynamicListIds { get; set; } = new();

   public List<string> VisibilityGatedCommandIds { get; set; } = new();

   public List<string> CheckableCommandIds { get; set; } = new();

   public List<string> EditorFocusGatedCommandIds { get; set; } = new();
}

public class MenuItemState
{
   public string Id { get; set; } = string.Empty;

   /// <summary>
   /// Visible and Enabled default to true, so a new state shows an active item until set otherwise.
   /// </summary>
   public bool Visible { get; set; } = true;

   public bool Enabled { get; set; } = true;

   public string Title { get; set; }

   public bool Checked { get; set; }
}
