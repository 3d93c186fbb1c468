using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Registry for lightweight Blazor component instantiation in extension windows.
/// Maps component names to Type objects for dynamic component instantiation without full Blazor host.
/// </summary>
public static class LightweightComponentRegistry
{
    private static readonly ILogger logger = LogManager.GetLogger(typeof(LightweightComponentRegistry));
    private static readonly Dictionary<string, Type> _components = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup component Type by name.
    /// </summary>
    /// <param name="name">Component name or identifier from info.razor route.</param>
    /// <returns>Type of the component, or null if not found.</returns>
    public static Type GetComponentType(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        if (_components.TryGetValue(name, out var type))
        {
            return type;
        }

        logger.Warn(LogMessage.Create($"Lightweight component '{name}' not found in registry"));
        return null;
    }

    /// <summary>
    /// Register a Blazor component Type with a name.
    /// </summary>
    /// <param name="name">Component name or identifier (case-insensitive).</param>
    /// <param name="componentType">Type of a Blazor component (implements IComponent).</param>
    /// <exception cref="ArgumentException">Thrown if name is null or empty.</exception>
    /// <exception cref="ArgumentNullException">Thrown if componentType is null.</exception>
    public static void Register(string name, Type componentType)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Component name cannot be null or empty", nameof(name));

        if (componentType == null)
            throw new ArgumentNullException(nameof(componentType));

        _components[name] = componentType;
        logger.Debug(LogMessage.Create($"Registered lightweight component: {name} -> {componentType.FullName}"));
    }

    /// <summary>
    /// Register a Blazor component Type with name derived from type name.
    /// </summary>
    public static void Register<T>() where T : IComponent
    {
        Register(typeof(T).Name, typeof(T));
    }

    /// <summary>
    /// Register a Blazor component Type generically with explicit name.
    /// </summary>
    public static void Register<T>(string name) where T : IComponent
    {
        Register(name, typeof(T));
    }

    /// <summary>
    /// Check if a component is registered.
    /// </summary>
    /// <param name="name">Component name to check.</param>
    /// <returns>True if component is registered, false otherwise.</returns>
    public static bool IsRegistered(string name)
    {
        return !string.IsNullOrEmpty(name) && _components.ContainsKey(name);
    }

    /// <summary>
    /// Get all registered component names.
    /// </summary>
    public static IReadOnlyCollection<string> GetRegisteredNames()
    {
        return _components.Keys.ToList().AsReadOnly();
    }
}
