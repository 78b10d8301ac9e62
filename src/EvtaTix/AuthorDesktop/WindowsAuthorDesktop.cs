using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace EvtaTix.AuthorDesktop;

/// <summary>
/// Author's desktop on Windows, through user32 and MSAA: its main windows are the visible unowned
/// top-level windows whose title holds "Author", its search dialog is the top-level window of the
/// same process titled "Search", and the dialog's controls are reached through IAccessible.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsAuthorDesktop : IAuthorDesktop
{
    private const string MainTitle = "Author", SearchTitle = "Search";
    private const uint WM_NULL = 0, SMTO_ABORTIFHUNG = 2, GW_OWNER = 4, KEYEVENTF_KEYUP = 2, OBJID_CLIENT = 0xFFFFFFFC;
    private const byte VK_CONTROL = 0x11, VK_F = 0x46;
    private const int ROLE_SYSTEM_OUTLINEITEM = 36, ROLE_SYSTEM_TEXT = 42, ROLE_SYSTEM_PUSHBUTTON = 43, STATE_SYSTEM_EXPANDED = 0x200;

    private nint main;

    public Action<string>? Trace { get; set; }

    public IReadOnlyList<nint> FindAuthorMainWindows()
    {
        var found = TopLevel(h => GetWindow(h, GW_OWNER) == 0 && WindowTitle(h).Contains(MainTitle, StringComparison.Ordinal));
        Trace?.Invoke($"{found.Count} Author main window(s)");
        if (found.Count > 0) main = found[0];
        return found;
    }

    public bool IsIdle(nint mainWindow) =>
        SendMessageTimeout(mainWindow, WM_NULL, 0, 0, SMTO_ABORTIFHUNG, 1000, out _) != 0;

    public bool IsForeground(nint mainWindow) => GetForegroundWindow() == mainWindow;

    public string WindowTitle(nint mainWindow)
    {
        var title = new StringBuilder(512);
        GetWindowText(mainWindow, title, title.Capacity);
        return title.ToString();
    }

    public nint? WaitForSearchDialog(TimeSpan timeout)
    {
        GetWindowThreadProcessId(main, out var process);
        for (var until = DateTime.UtcNow + timeout; DateTime.UtcNow < until; Thread.Sleep(100))
            if (TopLevel(h => GetWindowThreadProcessId(h, out var p) != 0 && p == process && WindowTitle(h) == SearchTitle) is [var dialog, ..])
            {
                Trace?.Invoke($"search dialog {dialog:X}");
                return dialog;
            }
        Trace?.Invoke("no search dialog");
        return null;
    }

    /// <summary>Brings the main window last found to the front and sends Ctrl+F to it.</summary>
    public void SendFindShortcut()
    {
        if (main != 0) SetForegroundWindow(main);
        keybd_event(VK_CONTROL, 0, 0, 0);
        keybd_event(VK_F, 0, 0, 0);
        keybd_event(VK_F, 0, KEYEVENTF_KEYUP, 0);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);
        Trace?.Invoke("Ctrl+F sent");
    }

    public bool SetSearchText(nint dialog, string text)
    {
        if (Controls(dialog).FirstOrDefault(c => Role(c) == ROLE_SYSTEM_TEXT) is not ({ } box, var child)) return false;
        box.set_accValue(child, text);
        Trace?.Invoke($"search text set: {text}");
        return true;
    }

    public (bool Ok, string Message) SetSearchCollapsedGroups(nint dialog)
    {
        var expanded = Controls(dialog).Where(c => Role(c) == ROLE_SYSTEM_OUTLINEITEM
            && c.Acc.get_accState(c.Child) is int state && (state & STATE_SYSTEM_EXPANDED) != 0).ToList();
        foreach (var (acc, child) in expanded) acc.accDoDefaultAction(child);
        Trace?.Invoke($"{expanded.Count} group(s) collapsed");
        return (true, $"{expanded.Count} group(s) collapsed");
    }

    public bool ClickOk(nint dialog)
    {
        if (Controls(dialog).FirstOrDefault(c => Role(c) == ROLE_SYSTEM_PUSHBUTTON && c.Acc.get_accName(c.Child) is "OK" or "Goto")
            is not ({ } button, var child)) return false;
        button.accDoDefaultAction(child);
        Trace?.Invoke("OK pressed");
        return true;
    }

    private static int Role((IAccessible Acc, object Child) c) => c.Acc.get_accRole(c.Child) is int role ? role : -1;

    private static List<nint> TopLevel(Func<nint, bool> match)
    {
        var found = new List<nint>();
        EnumWindows((h, _) => { if (IsWindowVisible(h) && match(h)) found.Add(h); return true; }, 0);
        return found;
    }

    /// <summary>Every accessible element of a window's client area, depth first, as (object, child id).</summary>
    private static IEnumerable<(IAccessible Acc, object Child)> Controls(nint window)
    {
        var iid = typeof(IAccessible).GUID;
        return AccessibleObjectFromWindow(window, OBJID_CLIENT, ref iid, out var root) == 0 ? Walk(root) : [];
    }

    private static IEnumerable<(IAccessible Acc, object Child)> Walk(IAccessible acc)
    {
        var children = new object[acc.get_accChildCount()];
        if (children.Length == 0 || AccessibleChildren(acc, 0, children.Length, children, out var obtained) != 0) yield break;
        foreach (var child in children.Take(obtained))
            if (child is IAccessible inner)
            {
                yield return (inner, 0);
                foreach (var c in Walk(inner)) yield return c;
            }
            else yield return (acc, child);
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll")] private static extern void keybd_event(byte key, byte scan, uint flags, nint extra);
    [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromWindow(nint window, uint objectId, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible);
    [DllImport("oleacc.dll")] private static extern int AccessibleChildren(IAccessible container, int start, int count, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct)] object[] children, out int obtained);
}
