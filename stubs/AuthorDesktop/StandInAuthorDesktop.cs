// STAND-IN: the Author desktop studio is a Windows program that cannot run here. Off Windows the
// proxy uses this plain stand-in for it: one main window and one search dialog, kept in memory, that
// keep what they are sent and tell each step through Trace. It drives no real window.
namespace EvtaTix.AuthorDesktop;

internal sealed class StandInAuthorDesktop : IAuthorDesktop
{
    private const nint MainWindow = 1, SearchDialog = 2;
    private bool dialogOpen;
    private string? searchText;

    public Action<string>? Trace { get; set; }

    public IReadOnlyList<nint> FindAuthorMainWindows()
    {
        Trace?.Invoke("stand-in: one main window");
        return [MainWindow];
    }

    public bool IsIdle(nint mainWindow) => mainWindow == MainWindow;

    public bool IsForeground(nint mainWindow) => mainWindow == MainWindow;

    public string WindowTitle(nint mainWindow) => mainWindow == MainWindow ? "Author (stand-in)" : "";

    public nint? WaitForSearchDialog(TimeSpan timeout) => dialogOpen ? SearchDialog : null;

    public void SendFindShortcut()
    {
        dialogOpen = true;
        Trace?.Invoke("stand-in: Find shortcut received, search dialog open");
    }

    public bool SetSearchText(nint dialog, string text)
    {
        if (dialog != SearchDialog || !dialogOpen) return false;
        searchText = text;
        Trace?.Invoke($"stand-in: search text is \"{text}\"");
        return true;
    }

    public (bool Ok, string Message) SetSearchCollapsedGroups(nint dialog) =>
        dialog == SearchDialog && dialogOpen ? (true, "stand-in: groups collapsed") : (false, "no search dialog open");

    public bool ClickOk(nint dialog)
    {
        if (dialog != SearchDialog || !dialogOpen) return false;
        dialogOpen = false;
        Trace?.Invoke($"stand-in: OK, searched for \"{searchText}\"");
        return true;
    }
}
