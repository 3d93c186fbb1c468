/*
 * Builds the rows of a context-menu list chosen by a string id, drawing on the brain graph and the
 * current focus or selection. "WindowList" goes to a separate builder before any brain context is
 * needed. Every other id needs a brain context and walks the thought type tree, tag tree or link
 * type tree through FlattenTree, or the pin list. Each row is marked when it matches the current
 * state, rendering stops at MaxDynamicListRows, and the count of skipped nodes goes to
 * AddOverflowRow. Any exception is logged, and the rows gathered up to that point are returned.
 */
using System.Text.Json;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Core.Model.Transient;
using TheBrain.Sys.Logging;
using KezaCore.Shared;
using KezaCore.ViewModel;
using Norvanex.Services;
using Norvanex.Pages;
using Deku.Services;
using KezaCore;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Venus;
using Venus.CommandManager;
using VulcanShared.Pages;
using Microsoft.AspNetCore.Components.Forms;
using System.Linq.Expressions;

namespace Norvanex.Pages
{
    public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        /// <summary>
        /// Asynchronously builds a list of dynamic menu items for the specified list identifier.
        /// </summary>
        /// <returns>The method returns a Task that resolves to a List of DynamicMenuItem objects. The list contains
        /// menu items corresponding to the specified listId. If the listId is not recognized or data is unavailable,
        /// the list will be empty.</returns>
        public async Task<List<DynamicMenuItem>> BuildDynamicListAsync(string listId)
        {
            // Every path except WindowList returns this list, so an unknown id, a missing context
            // or a failure partway through yields an empty or partly filled list.
            var items = new List<DynamicMenuItem>();
            try
            {
                // Checked before the brain context lookup, so the window list can still be built
                // when no brain context is available.
                if (listId == "WindowList")
                    return BuildWindowList();

                var brainContext = InteractionManager?.BrainContext;
                if (brainContext == null)
                    return items;

                var settings = InteractionManager?.InteractionContext?.BrainSettings;
                // Icon directory, settings and focused thought are resolved once here and shared
                // by every case below.
                var iconDir = GetMenuIconDir();
                var focusedId = GetMenuFocusedThoughtId();

                // An id that matches no case falls through and returns the empty list.
                switch (listId)
                {
                    case "ThoughtTypes":
                        {
                            // With no focused thought the list stays empty, and no overflow row is
                            // added either.
                            if (focusedId == null)
                                break;
                            var graph = brainContext.BrainGraph;
                            // Resolve the selected thought's current type
                            var typeId = graph.GetThoughts(new List<Guid> { focusedId.Value }).FirstOrDefault()?.TypeId;
                            var typeRoot = (await brainContext.GetThoughtTypeTreeAsync()).RootNode;
                            var ttRows = 0;
                            foreach (var (node, depth) in FlattenTree(typeRoot, t => t.CleanedUpName))
                            {
                                // Once the cap is reached, the remaining nodes are only counted:
                                // with a cap of 200 and 250 flattened nodes, 200 rows are rendered
                                // and ttRows ends at 50.
                                if (items.Count >= MaxDynamicListRows) { ttRows++; continue; }
                                var selected = typeId.HasValue && node.Id == typeId.Value;
                                items.Add(await RenderThoughtMenuItemAsync(brainContext, node, selected, iconDir, settings, depth));
                                // Count & 31 is zero when the count is a multiple of 32, so the
                                // method yields control once every 32 rendered rows instead of
                                // building a long list in one stretch.
                                if ((items.Count & 31) == 0) await Task.Yield();
                            }
                            // Passes the number of nodes that were counted but not rendered by the
                            // cap check above.
                            AddOverflowRow(items, ttRows);
                        }
                        break;

                    case "Tags":
                        {
                            if (focusedId == null)
                                break;
                            // Tags already applied to the focused thought — get from graph fetch
                            HashSet<Guid> appliedIds;
                            try
                            {
                                // If fetching the focused thought's graph fails, the catch leaves
                                // the applied set empty, so the tag tree is still listed but no
                                // row is marked.
                                var graphResp = await brainContext.GetThoughtGraphAsync(focusedId.Value, complete: false);
                                appliedIds = graphResp.Data.Tags.Select(t => t.Id).ToHashSet();
                            }
                            catch { appliedIds = new HashSet<Guid>(); }

                            var tagRoot = (await brainContext.GetThoughtTagTreeAsync()).RootNode;
                            var tgRows = 0;
                            foreach (var (node, depth) in FlattenTree(tagRoot, t => t.CleanedUpName))
                            {
                                if (items.Count >= MaxDynamicListRows) { tgRows++; continue; }
                                // Mark tags that are already applied
                                var applied = appliedIds.Contains(node.Id);
                                items.Add(await RenderThoughtMenuItemAsync(brainContext, node, applied, iconDir, settings, depth));
                                if ((items.Count & 31) == 0) await Task.Yield();
                            }
                            AddOverflowRow(items, tgRows);
                        }
                        break;

                    case "SelectionTypes":
                        {
                            // Unlike the two cases above, this one works on the whole selection
                            // rather than the focused thought; an empty or missing selection gives
                            // an empty list.
                            var sel = InteractionManager?.SelectedThoughts;
                            if (sel == null || sel.Count == 0)
                                break;
                            // Common type: all non-null and equal, otherwise empty
                            Guid? commonTypeId = null;
                            // The first thought seeds commonTypeId and any later mismatch clears
                            // it and stops the scan: types A, A, B give null, while A, A, A give
                            // A.
                            var first = true;
                            foreach (var t in sel)
                            {
                                if (first)
                                {
                                    commonTypeId = t.TypeId;
                                    first = false;
                                }
                                else if (t.TypeId != commonTypeId)
                                {
                                    commonTypeId = null;
                                    break;
                                }
                            }
                            var root = (await brainContext.GetThoughtTypeTreeAsync()).RootNode;
                            var stRows = 0;
                            foreach (var (node, depth) in FlattenTree(root, t => t.CleanedUpName))
                            {
                                if (items.Count >= MaxDynamicListRows) { stRows++; continue; }
                                // Guid.Empty is excluded so a shared empty type id never marks a
                                // row.
                                var selected = commonTypeId.HasValue && commonTypeId.Value != Guid.Empty && node.Id == commonTypeId.Value;
                                items.Add(await RenderThoughtMenuItemAsync(brainContext, node, selected, iconDir, settings, depth));
                                if ((items.Count & 31) == 0) await Task.Yield();
                            }
                            AddOverflowRow(items, stRows);
                        }
                        break;

                    case "SelectionTags":
                        {
                            var sel = InteractionManager?.SelectedThoughts;
                            if (sel == null || sel.Count == 0)
                                break;
                            // Intersection: tags present on ALL selected thoughts
                            var intersection = new HashSet<Guid>();
                            // The init flag tells the first thought's tag set apart from an
                            // intersection that has become empty; without it the first
                            // IntersectWith would run on an empty set and nothing could ever be
                            // marked.
                            var init = true;
                            foreach (var thought in sel)
                            {
                                try
                                {
                                    var graphResp = await brainContext.GetThoughtGraphAsync(thought.Id, complete: false);
                                    var ids = graphResp.Data.Tags.Select(tag => tag.Id).ToHashSet();
                                    if (init) { intersection.UnionWith(ids); init = false; }
                                    else intersection.IntersectWith(ids);
                                    // Once the intersection is empty no later thought can add to
                                    // it, so the remaining graph fetches are skipped.
                                    if (intersection.Count == 0) break;
                                }
                                catch { intersection.Clear(); break; }
                            }
                            // If any fetch failed, the intersection was cleared, so the full tag
                            // tree is listed with no row marked.
                            var tagRoot = (await brainContext.GetThoughtTagTreeAsync()).RootNode;
                            var sgRows = 0;
                            foreach (var (node, depth) in FlattenTree(tagRoot, t => t.CleanedUpName))
                            {
                                if (items.Count >= MaxDynamicListRows) { sgRows++; continue; }
                                items.Add(await RenderThoughtMenuItemAsync(brainContext, node, intersection.Contains(node.Id), iconDir, settings, depth));
                                if ((items.Count & 31) == 0) await Task.Yield();
                            }
                            AddOverflowRow(items, sgRows);
                        }
                        break;

                    case "LinkTypes":
                        {
                            // Only the first selected link decides which link type is marked, even
                            // when several links are selected.
                            var firstLink = InteractionManager?.InteractionContext
                                ?.GetSelectedLinks()?.FirstOrDefault();
                            if (firstLink == null)
                                break;
                            var currentLinkTypeId = firstLink.TypeId;
                            var linkRoot = (await brainContext.GetLinkTypeTreeAsync()).RootNode;
                            var lkRows = 0;
                            foreach (var (node, depth) in FlattenTree(linkRoot, l => l.CleanedUpName))
                            {
                                if (items.Count >= MaxDynamicListRows) { lkRows++; continue; }
                                var selected = currentLinkTypeId.HasValue && node.Id == currentLinkTypeId.Value;
                                // Link rows are rendered without awaiting, but the same
                                // every-32-rows yield still applies.
                                items.Add(RenderLinkTypeMenuItem(node, selected, iconDir, settings, depth));
                                if ((items.Count & 31) == 0) await Task.Yield();
                            }
                            AddOverflowRow(items, lkRows);
                        }
                        break;

                    case "PinnedThoughts":
                        {
                            // Pins are a flat list, so every row gets depth 0; unlike the type and
                            // tag cases, no focused thought is required, and it only decides which
                            // pin is marked.
                            var pins = await brainContext.GetPinsAsync(null);
                            var pnRows = 0;
                            foreach (var thought in pins)
                            {
                                if (items.Count >= MaxDynamicListRows) { pnRows++; continue; }
                                var selected = focusedId.HasValue && thought.Id == focusedId.Value;
                                items.Add(await RenderThoughtMenuItemAsync(brainContext, thought, selected, iconDir, settings, 0));
                                if ((items.Count & 31) == 0) await Task.Yield();
                            }
                            AddOverflowRow(items, pnRows);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller still receives the rows added
                // before the failure.
                logger.Error(LogMessage.Create($"Error building dynamic list '{listId}': {ex.Message}"));
            }
            return items;
        }
    }
}
