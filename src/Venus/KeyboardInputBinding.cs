namespace Venus;

[Flags]
public enum KeyboardModifiers
{
    None = 0,
    Command = 1,
    Control = 2,
    Option = 4,
    Shift = 8
}

/// <summary>
/// A key with the modifiers held with it, as a command's keyboard shortcut.
/// </summary>
public class KeyboardInputBinding
{
    public KeyboardInputBinding(KeyboardKey? key, KeyboardModifiers modifiers = KeyboardModifiers.None)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public KeyboardModifiers Modifiers { get; }

    public KeyboardKey? Key { get; }
}
