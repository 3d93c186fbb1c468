namespace Norvanex.Services;

/// <summary>The kind of Electron surface a circuit renders into.</summary>
public enum ElectronCircuitType
{
    /// <summary>
    /// Members take numbers from declaration order, so inserting one shifts the values after it.
    /// </summary>
    MainWindow,
    PoolView,
    Lightweight
}
