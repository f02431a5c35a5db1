/*
 * Plays a viewer's input events on this PC with SendInput (Windows only). Mouse positions arrive
 * relative to the captured monitor and are mapped onto the whole virtual desktop.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GallaNex.Core;

public static class Input
{
    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint MOVE = 0x0001, LEFTDOWN = 0x0002, LEFTUP = 0x0004, RIGHTDOWN = 0x0008, RIGHTUP = 0x0010,
        MIDDLEDOWN = 0x0020, MIDDLEUP = 0x0040, WHEEL = 0x0800, VIRTUALDESK = 0x4000, ABSOLUTE = 0x8000;
    /// <summary>
    /// KEYUP shares its value with LEFTDOWN but goes into a different field, the keyboard flags.
    /// </summary>
    private const uint KEYUP = 0x0002, EXTENDED = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    /// <summary>
    /// Both members start at offset 0, so the union takes the size of the larger one, and INPUT
    /// matches the size SendInput expects in its third argument.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>Plays one input{k,x,y,b,d,vk} message; bounds is the captured monitor.</summary>
    public static void Play(JsonElement m, Rectangle bounds)
    {
        switch (Json.Str(m, "k"))
        {
            case "move": Mouse(m, bounds, 0, 0); break;
            // Button numbers follow the browser's: 1 middle, 2 right, anything else including a
            // missing b is left.
            case "down": Mouse(m, bounds, Num(m, "b") switch { 1 => MIDDLEDOWN, 2 => RIGHTDOWN, _ => LEFTDOWN }, 0); break;
            case "up": Mouse(m, bounds, Num(m, "b") switch { 1 => MIDDLEUP, 2 => RIGHTUP, _ => LEFTUP }, 0); break;
            // The page's wheel delta is positive downwards, Windows' upwards.
            case "wheel": Mouse(m, bounds, WHEEL, (uint)-(int)Num(m, "d")); break;
            // A missing or non-numeric vk reads as 0.
            case "keydown": Key((ushort)Num(m, "vk"), 0); break;
            case "keyup": Key((ushort)Num(m, "vk"), KEYUP); break;
        }
    }

    private static double Num(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private static void Mouse(JsonElement m, Rectangle bounds, uint flags, uint data)
    {
        var desk = System.Windows.Forms.SystemInformation.VirtualScreen;
        // With the virtual desktop starting at X -1920 and 3840 wide, x 960 on a monitor at X 0
        // becomes 2880, and dx is 2880*65535/3839 = 49164.
        double x = bounds.X + Num(m, "x") - desk.X, y = bounds.Y + Num(m, "y") - desk.Y;
        // MOVE is always set, so clicks and wheel steps first move the pointer to the message's
        // position.
        var input = new INPUT { type = INPUT_MOUSE };
        // ABSOLUTE with VIRTUALDESK scales 0..65535 across the whole desktop; Math.Max guards
        // against a width or height of 1 or less.
        input.u.mi = new MOUSEINPUT
        {
            dx = (int)(x * 65535 / Math.Max(1, desk.Width - 1)),
            dy = (int)(y * 65535 / Math.Max(1, desk.Height - 1)),
            mouseData = data,
            dwFlags = flags | MOVE | ABSOLUTE | VIRTUALDESK,
        };
        SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Sends a single key event; the scan code is left 0, so Windows works from the virtual-key
    /// code alone.
    /// </summary>
    private static void Key(ushort vk, uint flags)
    {
        // Arrows, Insert/Delete, Home/End, Page Up/Down and the Windows keys are extended keys.
        if (vk is >= 0x21 and <= 0x2E or 0x5B or 0x5C) flags |= EXTENDED;
        var input = new INPUT { type = INPUT_KEYBOARD };
        input.u.ki = new KEYBDINPUT { wVk = vk, dwFlags = flags };
        SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
    }
}
