namespace TheBrain.Client.Connectors;

/// <summary>Makes the connector to the app's server for calls made without a signed-in user.</summary>
public interface IServerLogicConnectorFactory
{
    IServerLogicConnector Create();
}

/// <summary>The server can't be reached: every connector is the offline one.</summary>
public class OfflineServerLogicConnectorFactory : IServerLogicConnectorFactory
{
    public IServerLogicConnector Create() => new OfflineServerLogicConnector();
}
