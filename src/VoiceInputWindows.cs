/*
 * Runs as a helper process that watches one selected key or mouse button through global low-level
 * Windows hooks and prints "down" and "up" lines to stdout. In capture mode it instead prints
 * "assign NAME" for the first unmodified press. Main parses the arguments, installs both hooks and
 * a 50 ms timer, then pumps messages; the hook and timer callbacks run during that pump on the
 * main thread and share the static flags without locking. Both hooks funnel into Input, which uses
 * held and waitForRelease so each hold yields one down and one up. The loop ends when stdin
 * closes, after which a pending up is emitted and the hooks are removed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal static class VoiceInputWindows {
    private const int KeyboardHook = 13;
    private const int MouseHook = 14;
    private const int KeyDown = 256;
    private const int KeyUp = 257;
    private const int SysKeyDown = 260;
    private const int SysKeyUp = 261;
    private const int MiddleDown = 519;
    private const int MiddleUp = 520;
    private const int ExtraDown = 523;
    private const int ExtraUp = 524;
    private delegate IntPtr Hook(int code, IntPtr message, IntPtr data);
    private delegate void TimerCallback(IntPtr window, uint message, UIntPtr timer, uint time);
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    /// <summary>
    /// Field order in these structs must match the native layouts, because OnKeyboard and OnMouse
    /// copy them straight from the hook's data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Message { public IntPtr Window; public uint Id; public UIntPtr WParam; public IntPtr LParam; public uint Time; public Point Position; public uint Private; }
    [StructLayout(LayoutKind.Sequential)] private struct Keyboard { public uint VirtualKey, ScanCode, Flags, Time; public UIntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct Mouse { public Point Position; public uint Data, Flags, Time; public UIntPtr Extra; }
    [DllImport("user32.dll")] private static extern UIntPtr SetTimer(IntPtr window, UIntPtr id, uint interval, TimerCallback callback);
    [DllImport("user32.dll")] private static extern bool KillTimer(IntPtr window, UIntPtr id);
    [DllImport("user32.dll", SetLastError=true)] private static extern IntPtr SetWindowsHookEx(int kind, Hook callback, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern int GetMessage(out Message message, IntPtr window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref Message message);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint message, UIntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint type);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    /// <summary>
    /// Keys are hardware scan codes as found in Keyboard.ScanCode, not virtual keys; the values are
    /// the names accepted by --listen and printed by capture.
    /// </summary>
    private static readonly Dictionary<uint,string> Keys = new Dictionary<uint,string>{{30,"KeyA"},{48,"KeyB"},{46,"KeyC"},{32,"KeyD"},{18,"KeyE"},{33,"KeyF"},{34,"KeyG"},{35,"KeyH"},{23,"KeyI"},{36,"KeyJ"},{37,"KeyK"},{38,"KeyL"},{50,"KeyM"},{49,"KeyN"},{24,"KeyO"},{25,"KeyP"},{16,"KeyQ"},{19,"KeyR"},{31,"KeyS"},{20,"KeyT"},{22,"KeyU"},{47,"KeyV"},{17,"KeyW"},{45,"KeyX"},{21,"KeyY"},{44,"KeyZ"},{11,"Digit0"},{2,"Digit1"},{3,"Digit2"},{4,"Digit3"},{5,"Digit4"},{6,"Digit5"},{7,"Digit6"},{8,"Digit7"},{9,"Digit8"},{10,"Digit9"},{57,"Space"},{58,"CapsLock"},{41,"Backquote"},{64,"F6"},{65,"F7"},{66,"F8"},{67,"F9"},{68,"F10"},{87,"F11"},{88,"F12"}};
    /// <summary>
    /// The delegates are kept in static fields so the garbage collector cannot reclaim them while
    /// native code still holds the callback pointers.
    /// </summary>
    private static readonly Hook KeyboardCallback = OnKeyboard, MouseCallback = OnMouse;
    private static readonly TimerCallback Watchdog = CheckRelease;
    private static IntPtr keyboard, mouse;
    private static bool capture, assigned, held, waitForRelease, testing;
    private static int downs, ups;
    private static string selected;
    /// <summary>
    /// The high bit of GetAsyncKeyState is set while that virtual key is down at this moment; any
    /// one of the five keys counts as a modifier.
    /// </summary>
    private static bool Modified() { return (GetAsyncKeyState(16)&32768)!=0 || (GetAsyncKeyState(17)&32768)!=0 || (GetAsyncKeyState(18)&32768)!=0 || (GetAsyncKeyState(91)&32768)!=0 || (GetAsyncKeyState(92)&32768)!=0; }
    /// <summary>
    /// During the self-test, down and up are counted instead of printed; otherwise each line is
    /// flushed so a parent reading the pipe sees it at once.
    /// </summary>
    private static void Emit(string value) { if (testing) { if (value == "down") downs++; if (value == "up") ups++; return; } Console.WriteLine(value); Console.Out.Flush(); }
    /// <summary>
    /// Worked example: an extra-button message whose data is 0x00020000 has 2 in its high word,
    /// giving MouseForward; any other high word gives null, which Input ignores.
    /// </summary>
    private static string MouseName(int message, uint data) { if (message == MiddleDown || message == MiddleUp) return "MouseMiddle"; switch (data >> 16) { case 1: return "MouseBack"; case 2: return "MouseForward"; default: return null; } }
    private static void Input(string name, bool down, bool modified) {
        if (name == null) return;
        // In capture mode only the first unmodified press is reported, and held never changes.
        if (capture) { if (!assigned && down && !modified) { assigned = true; Emit("assign "+name); } return; }
        if (name != selected) return;
        // A release clears waitForRelease even when modifiers are down, and emits up only if a
        // down was emitted. A press is ignored while already held, while still waiting for
        // release, or while modifiers are down, unless the input is a mouse button.
        if (!down) { waitForRelease = false; if (held) { held = false; Emit("up"); } }
        else if (!held && !waitForRelease && (!modified || name.StartsWith("Mouse"))) { held = true; Emit("down"); }
    }
    private static IntPtr OnKeyboard(int code, IntPtr message, IntPtr data) {
        // Events carrying flag bit 0x10, and scan codes not in Keys, are skipped; the modifier
        // state is sampled when each event arrives.
        if (code >= 0) { int id = message.ToInt32(); var hook = (Keyboard)Marshal.PtrToStructure(data, typeof(Keyboard)); bool down = id == KeyDown || id == SysKeyDown, up = id == KeyUp || id == SysKeyUp; string name; if ((hook.Flags & 0x10) == 0 && Keys.TryGetValue(hook.ScanCode, out name) && (down || up)) Input(name, down, Modified()); }
        // Every event is passed on, so the hook only observes input.
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }
    private static IntPtr OnMouse(int code, IntPtr message, IntPtr data) {
        // The struct is read only for the four button messages; events carrying flag bit 1 are
        // skipped.
        int id = message.ToInt32(); if (code >= 0 && (id == MiddleDown || id == MiddleUp || id == ExtraDown || id == ExtraUp)) { var hook = (Mouse)Marshal.PtrToStructure(data, typeof(Mouse)); if ((hook.Flags & 1) == 0) Input(MouseName(id, hook.Data), id == MiddleDown || id == ExtraDown, Modified()); }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }
    /// <summary>
    /// Per the self-test, a name such as MouseLeft is rejected.
    /// </summary>
    private static bool Supported(string name) { return name == "MouseMiddle" || name == "MouseBack" || name == "MouseForward" || Keys.ContainsValue(name); }
    private static bool PhysicallyHeld(string name) {
        if (name == "MouseMiddle") return (GetAsyncKeyState(0x04)&32768) != 0;
        if (name == "MouseBack" || name == "MouseForward") return (GetAsyncKeyState(name == "MouseBack" ? 0x05 : 0x06)&32768) != 0;
        // This searches Keys by value, then translates the scan code back to a virtual key so it
        // can be polled.
        foreach (var key in Keys) if (key.Value == name) return (GetAsyncKeyState((int)MapVirtualKey(key.Key, 1))&32768) != 0;
        return false;
    }
    /// <summary>
    /// The physical state is a parameter so the self-test can drive this without real hardware.
    /// </summary>
    private static void ReleaseIfMissing(bool physicalHeld) {
        if (!capture && (held || waitForRelease) && !physicalHeld) Input(selected, false, false);
    }
    private static void CheckRelease(IntPtr window, uint message, UIntPtr timer, uint time) {
        // Runs every 50 ms; it synthesizes a release through Input when the selected input is no
        // longer physically down.
        if (!capture && (held || waitForRelease)) ReleaseIfMissing(PhysicallyHeld(selected));
    }
    private static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--self-test") {
            if (MouseName(ExtraDown, 0x00010000) != "MouseBack" || MouseName(ExtraUp, 0x00020000) != "MouseForward" || Keys[67] != "F9" || Supported("MouseLeft")) return 1;
            // Setting waitForRelease simulates starting to listen while the button is already
            // held.
            testing = true; selected = "MouseForward"; waitForRelease = true;
            // Ignore an already-held button, ignore OS key repeats, then release normally.
            Input("MouseForward", true, false); if (held || downs != 0) return 1;
            // The release clears waitForRelease, so the next press counts even with modifiers,
            // because it is a mouse button: downs becomes 1.
            Input("MouseForward", false, false); Input("MouseForward", true, true); if (!held || downs != 1) return 1;
            // The repeated press is ignored while held, and the release of an unselected button
            // changes nothing.
            Input("MouseForward", true, false); Input("MouseBack", false, false); if (!held || downs != 1) return 1;
            Input("MouseForward", false, true); if (held || ups != 1) return 1;
            // A keyboard press with modifiers is ignored.
            selected = "F9"; Input("F9", true, true); if (held) return 1;
            // Repeated key-downs of a keyboard shortcut are treated as one hold.
            Input("F9", true, false); Input("F9", true, false); Input("F9", false, true);
            // Two presses while held count once, so downs and ups both reach 2.
            if (held || downs != 2 || ups != 2) return 1;
            // If key-up was missed but the key is no longer physically down, release anyway.
            Input("F9", true, false); ReleaseIfMissing(true); if (!held) return 1; ReleaseIfMissing(false); if (held || ups != 3) return 1;
            // In capture mode the first press assigns the input and never sets held.
            capture = true; Input("MouseBack", true, false); if (!assigned || held) return 1; testing = false;
            Emit("self-test ok"); return 0;
        }
        // Prints ready and exits without installing any hooks.
        if (args.Length == 1 && args[0] == "--request-permission") { Emit("ready"); return 0; }
        capture = args.Length == 1 && args[0] == "--capture";
        // Exit code 64 reports unusable arguments.
        if (!capture && (args.Length != 2 || args[0] != "--listen" || !Supported(args[1]))) return 64;
        selected = capture ? null : args[1];
        // PeekMessage creates this thread's message queue, so the stdin thread's PostThreadMessage
        // has a queue to reach even if it fires early.
        uint thread = GetCurrentThreadId(); Message queued; PeekMessage(out queued, IntPtr.Zero, 0, 0, 0);
        // Thread 0 makes the hooks global.
        keyboard = SetWindowsHookEx(KeyboardHook, KeyboardCallback, GetModuleHandle(null), 0);
        mouse = SetWindowsHookEx(MouseHook, MouseCallback, GetModuleHandle(null), 0);
        // If either hook fails, the one that succeeded is removed before exiting with 1.
        if (keyboard == IntPtr.Zero || mouse == IntPtr.Zero) { if (keyboard != IntPtr.Zero) UnhookWindowsHookEx(keyboard); if (mouse != IntPtr.Zero) UnhookWindowsHookEx(mouse); return 1; }
        // Listening may begin with the button already held; wait for its
        // release before accepting a new press. Capture ignores it instead,
        // because the button may be held while assigning it.
        if (!capture) waitForRelease = PhysicallyHeld(selected);
        // Quit the message loop once the parent closes our stdin.
        var input = new Thread(() => { while (Console.Read() != -1) {} PostThreadMessage(thread, 0x0012, UIntPtr.Zero, IntPtr.Zero); }) { IsBackground = true };
        input.Start();
        // The watchdog releases a selected input whose physical up event
        // was missed; capture never releases an input held merely to assign it.
        UIntPtr timer = SetTimer(IntPtr.Zero, UIntPtr.Zero, 50, Watchdog);
        // Without the timer a missed release could leave the input held, so setup is undone and
        // the process exits with 1.
        if (timer == UIntPtr.Zero) { UnhookWindowsHookEx(keyboard); UnhookWindowsHookEx(mouse); return 1; }
        // "ready" is printed only once the hooks and timer are in place.
        Emit("ready");
        Message message; int result;
        // GetMessage returns 0 for the quit message posted by the stdin thread and -1 on error;
        // dispatching is also what invokes the timer callback.
        while ((result = GetMessage(out message, IntPtr.Zero, 0, 0)) > 0) { TranslateMessage(ref message); DispatchMessage(ref message); }
        KillTimer(IntPtr.Zero, timer);
        // Pairs a pending down with an up so the parent never sees the input stuck.
        if (held) Emit("up");
        UnhookWindowsHookEx(keyboard); UnhookWindowsHookEx(mouse);
        // Exit code 1 signals that the message loop ended on an error.
        return result < 0 ? 1 : 0;
    }
}
