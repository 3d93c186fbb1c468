using VulcanShared.Entity;

namespace Deku.Services;

/// <summary>Raised before an entity (thought, link...) of a brain becomes the active one.</summary>
public class ActivatingEventArgs : EventArgs
{
    public ActivatingEventArgs(EntityType entityType, Guid? id) => (EntityType, Id) = (entityType, id);

    public EntityType EntityType { get; }
    public Guid? Id { get; }
}
