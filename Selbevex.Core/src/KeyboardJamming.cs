namespace Selbevex.Core;

/// <summary>
/// Keyboard jamming: whether plain key presses play notes.
///
/// While it is on, a key that plays a note wins over a shortcut on the same key;
/// <see cref="ShortcutLabel"/> switches it on and off.
/// </summary>
public static class KeyboardJamming
{
    /// <summary>The shortcut that switches note input on and off.</summary>
    public const string ShortcutLabel = "Ctrl+J";

    /// <summary>Fired when the read-out has to repaint.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Jamming starts on, so note keys win over shortcuts until it is switched off.
    /// </summary>
    static bool on = true;

    public static bool On
    {
        get => on;
        // Changed fires only when the value actually flips, so setting the same value again does
        // not repaint the read-out.
        set { if (on != value) { on = value; Changed?.Invoke(); } }
    }

    public static bool Toggle()
    {
        // This goes through the setter rather than the field, so every toggle raises Changed.
        On = !On;
        return On;
    }

    /// <summary>The read-out's words, whichever UI is asking.</summary>
    public static string StatusText(bool isOn) =>
        isOn ? "Keyboard jamming on" : "Keyboard jamming off";

    /// <summary>Whether shortcuts give way to note keys; follows <see cref="On"/>.</summary>
    public static bool ShortcutGivesWay => On;

    /// <summary>What to say about a key that plays a note while jamming is on.</summary>
    public static string BlockedHint(string keyLabel) =>
        keyLabel + " plays a note while keyboard jamming is on (" + ShortcutLabel + " to turn it off)";
}
