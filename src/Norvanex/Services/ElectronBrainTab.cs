/*
 * Holds one window tab's brain identity and display data; two computed properties classify the tab
 * from its ids and route.
 */
using Deku.Services;
using Microsoft.AspNetCore.Components;
using System;
using TheBrain.Client;

namespace Norvanex.Services
{
    public class ElectronBrainTab : IBrainTab
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid BrainId { get; set; }
        public bool IsRemoteBrain { get; set; }
        public bool IsBrainBox => TheBrain.Core.UserMetaBrainHelper.IsUserMetaBrainId(BrainId, UserId);
        /// <summary>
        /// An empty BrainId alone is not enough, because a tab with any CustomRoute is not the
        /// brains list.
        /// </summary>
        public bool IsBrainsListPageTab => BrainId == Guid.Empty && string.IsNullOrEmpty(this.CustomRoute);
        public string CustomRoute { get; set; }
        public string BrainIconSrc { get; set; } = "";
        public string BrainName { get; set; } = "";
        /// <summary>
        /// Init-only, so each tab keeps its own TabState object.
        /// </summary>
        public TabState TabState { get; init; } = new();
    }
}
