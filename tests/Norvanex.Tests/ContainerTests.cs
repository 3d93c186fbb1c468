using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using Venus.CommandManager;
using Xunit;

namespace Norvanex.Tests;

/// <summary>The container's brain jobs: the BrainBox inbox it files opened items into, and the type and tag menus.</summary>
public class ContainerTests
{
    private static BrainStore NewStore() =>
        new(new CoreConfiguration { BrainDataDirectory = Directory.CreateTempSubdirectory("norvanex-container-").FullName });

    [Fact]
    public async Task AFileOpenedFromTheCommandLineGoesIntoTheInboxOnce()
    {
        var store = NewStore();
        var file = Path.GetTempFileName();
        var manager = new MetaBrainManager(store);
        Assert.True((await manager.AttachFileOrFolderToInboxAsync(Account.LOCAL_USER_ID, file)).IsSuccess());
        var again = await manager.AttachFileOrFolderToInboxAsync(Account.LOCAL_USER_ID, file);
        Assert.Contains("Attachment already exists", again.Errors);
        var inbox = Assert.Single(store.ListBrains(Account.LOCAL_USER_ID));
        Assert.Equal(MetaBrainManager.MetaBrainName, inbox.Name);
        Assert.Single(inbox.Attachments);
    }

    [Fact]
    public async Task ANewTagOrTypeFromTheMenuIsMadeOnceAndApplied()
    {
        var store = NewStore();
        var brainId = await store.CreateBrainAsync(Account.LOCAL_USER_ID, "Work");
        var brain = store.TryOpen(brainId, Account.LOCAL_USER_ID)!;
        var thoughtId = brain.Brain.HomeThoughtId;

        await brain.SetTagAsync(thoughtId, "urgent", autoCapitalize: true);
        await brain.SetSelectionTagAsync(new List<Guid> { thoughtId }, "Urgent", autoCapitalize: false);
        await brain.SetTypeAsync(thoughtId, "Project", autoCapitalize: false);

        var tag = Assert.Single((await brain.GetThoughtTagTreeAsync()).RootNode.UnsortedChildren).Item;
        Assert.Equal("Urgent", tag.Name);
        Assert.Equal(tag.Id, Assert.Single((await brain.GetThoughtGraphAsync(thoughtId, complete: false)).Data.Tags).Id);
        var type = Assert.Single((await brain.GetThoughtTypeTreeAsync()).RootNode.UnsortedChildren).Item;
        Assert.Equal(type.Id, Assert.Single(brain.BrainGraph.GetThoughts(new List<Guid> { thoughtId })).TypeId);
        Assert.Equal("Set Type", (await brain.GetUndoRedoStackAsync()).UndoItems.Last().ActionName);
    }
}
