/*
 * Switches list types and tags on the selected thoughts or the menu-focused thought, and sets a
 * link type on a selected link, all through the interaction manager's brain context. Each method
 * reads the context and its target first and does nothing if either is missing or the selection is
 * empty. The toggles read the current state to choose between setting and clearing. Only after a
 * change is the menu state snapshot resent.
 */
using Deku.Services;
using TheBrain.Client;
using TheBrain.Core.Model;
using Venus;
using Venus.CommandManager;

namespace Norvanex.Pages
{
    public partial class NorvanexContainer : VenusComponentBase
        , IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        private async Task ToggleListTypeForSelectionAsync(Guid listId)
        {
            var context = InteractionManager?.BrainContext;
            var thoughts = InteractionManager?.SelectedThoughts;
            if (context != null && thoughts != null && thoughts.Count > 0)
            {
                var thoughtIds = thoughts.Select(t => t.Id).ToList();
                // Clearing happens only when every selected thought already has this list type;
                // with three selected and two typed, all three get the type set instead.
                bool allHaveList = thoughts.All(t => t.TypeId.HasValue && t.TypeId == listId);
                if (allHaveList)
                    await context.ClearSelectionTypeAsync(thoughtIds);
                else
                    await context.SetSelectionTypeAsync(thoughtIds, listId);
                await SendMenuStateSnapshotAsync();
            }
        }

        private async Task ToggleTagForSelectionAsync(Guid tagId)
        {
            var context = InteractionManager?.BrainContext;
            var thoughtIds = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
            if (context != null && thoughtIds != null && thoughtIds.Count > 0)
            {
                bool allHaveTag = true;
                // Graphs are fetched one at a time and the loop stops at the first thought without
                // the tag, so a mixed selection can cost fewer than N fetches.
                foreach (var id in thoughtIds)
                {
                    var g = await context.GetThoughtGraphAsync(id);
                    if (g.Data.Tags.All(x => x.Id != tagId))
                    {
                        allHaveTag = false;
                        break;
                    }
                }
                // Removal only when all carry the tag; otherwise the tag is applied to the whole
                // selection.
                if (allHaveTag)
                    await context.RemoveSelectionTagAsync(thoughtIds, tagId);
                else
                    await context.SetSelectionTagAsync(thoughtIds, tagId);
                await SendMenuStateSnapshotAsync();
            }
        }

        private async Task ToggleTagForFocusedAsync(Guid tagId)
        {
            var context = InteractionManager?.BrainContext;
            var thoughtId = GetMenuFocusedThoughtId();
            if (context != null && thoughtId.HasValue)
            {
                var response = await context.GetThoughtGraphAsync(thoughtId.Value);
                // Only the focused thought's tags decide, independent of any wider selection.
                bool hasTag = response.Data.Tags.Any(t => t.Id == tagId);
                if (hasTag)
                    await context.RemoveTagAsync(thoughtId.Value, tagId);
                else
                    await context.SetTagAsync(thoughtId.Value, tagId);
                await SendMenuStateSnapshotAsync();
            }
        }

        private async Task SetLinkTypeForLinkSelectionAsync(Guid linkTypeId)
        {
            var context = InteractionManager?.BrainContext;
            // Only the first selected link is changed; any other selected links are left as they
            // are.
            var link = InteractionManager?.InteractionContext?.GetSelectedLinks()?.FirstOrDefault();
            if (context != null && link != null)
            {
                await context.SetLinkTypeAsync(link.Id, linkTypeId);
                await SendMenuStateSnapshotAsync();
            }
        }
    }
}
