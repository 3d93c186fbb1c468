// Namespaces that first-commit files import while none of the types they hold is used yet.
namespace TheBrain.Core.Model { }
namespace TheBrain.Core.Serialization { }
namespace TheBrain.Search { }
namespace TheBrain.Client.Data.Repositories { }
namespace Deku.Services.Logging { }
namespace Deku.Services.Backup { }
