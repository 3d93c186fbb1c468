/*
 * Turns keyboard bindings into Electron accelerator strings. ToAccelerator puts the set modifier
 * names in a fixed order, then adds the key name from ConvertKey, and joins them with "+".
 * GetFirstAccelerator tries each binding in list order and returns the first one that converts. A
 * key that ConvertKey does not map makes the whole binding yield null, whatever modifiers it has.
 */
using Venus;
using System;
using System.Collections.Generic;

namespace Norvanex.Services;

public static class ElectronAcceleratorConverter
{
    public static string? ToAccelerator(KeyboardInputBinding? binding)
    {
        // A null binding and a binding with no key both give null.
        if (binding?.Key == null) return null;

        var parts = new List<string>();

        // Modifiers are always emitted as Command, Control, Option, Shift, whatever order the
        // flags were set in: Shift|Command with S gives "Command+Shift+S".
        if ((binding.Modifiers & KeyboardModifiers.Command) != 0)
            parts.Add("Command");
        if ((binding.Modifiers & KeyboardModifiers.Control) != 0)
            parts.Add("Control");
        if ((binding.Modifiers & KeyboardModifiers.Option) != 0)
            parts.Add("Option");
        if ((binding.Modifiers & KeyboardModifiers.Shift) != 0)
            parts.Add("Shift");

        // The key is converted after the modifiers are collected, so an unmapped key throws away
        // those modifiers and the method returns null.
        var keyName = ConvertKey(binding.Key);
        if (string.IsNullOrEmpty(keyName)) return null;

        parts.Add(keyName);
        // Control with D1 gives "Control+1"; a binding with no modifiers gives the key name alone,
        // such as "F5".
        return string.Join("+", parts);
    }

    /// <summary>
    /// Letters, digits and function keys map to their own names. Enter becomes "Return", Spacebar
    /// becomes "Space" and OemPlus becomes "=". Keypad keys take lower-case "num" names such as
    /// "num0" and "numadd". Any key not listed, for example Insert or F16, falls to the default arm
    /// and gives null.
    /// </summary>
    private static string? ConvertKey(KeyboardKey? key)
    {
        if (key == null) return null;

        return key.ConsoleKey switch
        {
            ConsoleKey.A => "A",
            ConsoleKey.B => "B",
            ConsoleKey.C => "C",
            ConsoleKey.D => "D",
            ConsoleKey.E => "E",
            ConsoleKey.F => "F",
            ConsoleKey.G => "G",
            ConsoleKey.H => "H",
            ConsoleKey.I => "I",
            ConsoleKey.J => "J",
            ConsoleKey.K => "K",
            ConsoleKey.L => "L",
            ConsoleKey.M => "M",
            ConsoleKey.N => "N",
            ConsoleKey.O => "O",
            ConsoleKey.P => "P",
            ConsoleKey.Q => "Q",
            ConsoleKey.R => "R",
            ConsoleKey.S => "S",
            ConsoleKey.T => "T",
            ConsoleKey.U => "U",
            ConsoleKey.V => "V",
            ConsoleKey.W => "W",
            ConsoleKey.X => "X",
            ConsoleKey.Y => "Y",
            ConsoleKey.Z => "Z",
            ConsoleKey.D0 => "0",
            ConsoleKey.D1 => "1",
            ConsoleKey.D2 => "2",
            ConsoleKey.D3 => "3",
            ConsoleKey.D4 => "4",
            ConsoleKey.D5 => "5",
            ConsoleKey.D6 => "6",
            ConsoleKey.D7 => "7",
            ConsoleKey.D8 => "8",
            ConsoleKey.D9 => "9",
            ConsoleKey.F1 => "F1",
            ConsoleKey.F2 => "F2",
            ConsoleKey.F3 => "F3",
            ConsoleKey.F4 => "F4",
            ConsoleKey.F5 => "F5",
            ConsoleKey.F6 => "F6",
            ConsoleKey.F7 => "F7",
            ConsoleKey.F8 => "F8",
            ConsoleKey.F9 => "F9",
            ConsoleKey.F10 => "F10",
            ConsoleKey.F11 => "F11",
            ConsoleKey.F12 => "F12",
            ConsoleKey.F13 => "F13",
            ConsoleKey.F14 => "F14",
            ConsoleKey.F15 => "F15",
            ConsoleKey.UpArrow => "Up",
            ConsoleKey.DownArrow => "Down",
            ConsoleKey.LeftArrow => "Left",
            ConsoleKey.RightArrow => "Right",
            ConsoleKey.Home => "Home",
            ConsoleKey.End => "End",
            ConsoleKey.PageUp => "PageUp",
            ConsoleKey.PageDown => "PageDown",
            ConsoleKey.Enter => "Return",
            ConsoleKey.Tab => "Tab",
            ConsoleKey.Spacebar => "Space",
            ConsoleKey.Backspace => "Backspace",
            ConsoleKey.Delete => "Delete",
            ConsoleKey.Escape => "Escape",
            ConsoleKey.OemComma => ",",
            ConsoleKey.OemPeriod => ".",
            ConsoleKey.OemMinus => "-",
            ConsoleKey.OemPlus => "=",
            ConsoleKey.Oem1 => ";",
            ConsoleKey.Oem2 => "/",
            ConsoleKey.Oem3 => "`",
            ConsoleKey.Oem4 => "[",
            ConsoleKey.Oem5 => "\\",
            ConsoleKey.Oem6 => "]",
            ConsoleKey.Oem7 => "'",
            ConsoleKey.NumPad0 => "num0",
            ConsoleKey.NumPad1 => "num1",
            ConsoleKey.NumPad2 => "num2",
            ConsoleKey.NumPad3 => "num3",
            ConsoleKey.NumPad4 => "num4",
            ConsoleKey.NumPad5 => "num5",
            ConsoleKey.NumPad6 => "num6",
            ConsoleKey.NumPad7 => "num7",
            ConsoleKey.NumPad8 => "num8",
            ConsoleKey.NumPad9 => "num9",
            ConsoleKey.Add => "numadd",
            ConsoleKey.Subtract => "numsub",
            ConsoleKey.Multiply => "nummult",
            ConsoleKey.Divide => "numdiv",
            ConsoleKey.Decimal => "numdec",
            _ => null
        };
    }

    /// <summary>
    /// A null or empty list gives null. Bindings that do not convert are skipped, so [Insert,
    /// Control+A] gives "Control+A". If no binding converts, the result is null.
    /// </summary>
    public static string? GetFirstAccelerator(List<KeyboardInputBinding>? bindings)
    {
        if (bindings == null || bindings.Count == 0) return null;

        foreach (var binding in bindings)
        {
            var accelerator = ToAccelerator(binding);
            if (!string.IsNullOrEmpty(accelerator))
                return accelerator;
        }

        return null;
    }
}
