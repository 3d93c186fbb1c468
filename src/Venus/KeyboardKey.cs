namespace Venus;

/// <summary>
/// A key of the keyboard, named by its console key.
/// </summary>
public class KeyboardKey
{
    public KeyboardKey(ConsoleKey consoleKey)
    {
        ConsoleKey = consoleKey;
    }

    public ConsoleKey ConsoleKey { get; }

    /// <summary>
    /// Whether a key name (as a browser names it) is a function key, F1 to F24.
    /// </summary>
    public static bool IsFKey(string key) =>
        key.Length is 2 or 3 && key[0] is 'F' or 'f' && int.TryParse(key.AsSpan(1), out var number) && number is >= 1 and <= 24;
}
