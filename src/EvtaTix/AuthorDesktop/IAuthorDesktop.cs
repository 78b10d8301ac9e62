using System;
using System.Collections.Generic;

namespace EvtaTix.AuthorDesktop;

/// <summary>
/// Native control of the Author desktop application, enough to put a query
/// into its search dialog and confirm it.
/// </summary>
internal interface IAuthorDesktop
{
    /// <summary>Every top-level Author window.</summary>
    IReadOnlyList<nint> FindAuthorMainWindows();

    /// <summary>True when the window is ready for input.</summary>
    bool IsIdle(nint mainWindow);

    /// <summary>True when the window is the foreground window.</summary>
    bool IsForeground(nint mainWindow);

    /// <summary>
    /// Title bar text of a main window. A handle returned by FindAuthorMainWindows can stop being
    /// valid if its window closes before a later call uses it.
    /// </summary>
    string WindowTitle(nint mainWindow);

    /// <summary>Waits for Author's search dialog; null when none appears
    /// within the timeout.</summary>
    nint? WaitForSearchDialog(TimeSpan timeout);

    /// <summary>Sends the Find keyboard shortcut.</summary>
    void SendFindShortcut();

    /// <summary>Writes the query into the dialog's search box.</summary>
    bool SetSearchText(nint dialog, string text);

    /// <summary>Collapses the dialog's search groups.</summary>
    (bool Ok, string Message) SetSearchCollapsedGroups(nint dialog);

    /// <summary>Ok (Goto).</summary>
    bool ClickOk(nint dialog);

    /// <summary>Optional tracer.</summary>
    Action<string>? Trace { get; set; }
}
