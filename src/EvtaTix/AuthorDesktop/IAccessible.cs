/*
 * Declares the MSAA IAccessible COM interface so managed code can read and drive accessible
 * objects through it. Each varChild parameter is an object, which COM interop marshals as a
 * VARIANT. Adding, removing or reordering members would shift later calls onto the wrong vtable
 * slots.
 */
using System.Runtime.InteropServices;

namespace EvtaTix.AuthorDesktop;

/// <summary>
/// The MSAA accessibility interface, declared in its COM vtable order.
/// </summary>
[ComImport]
[Guid("618736E0-3C3D-11CF-810C-00AA00389B71")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IAccessible
{
    /// <summary>
    /// The parent comes back marshaled as an IDispatch COM object rather than as a VARIANT.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object get_accParent();

    int get_accChildCount();

    [return: MarshalAs(UnmanagedType.IDispatch)]
    object get_accChild(object varChild);

    string get_accName(object varChild);

    string get_accValue(object varChild);

    string get_accDescription(object varChild);

    object get_accRole(object varChild);

    object get_accState(object varChild);

    string get_accHelp(object varChild);

    /// <summary>
    /// The int result is the help topic, and the help file comes back through the out parameter.
    /// </summary>
    int get_accHelpTopic(out string helpFile, object varChild);

    string get_accKeyboardShortcut(object varChild);

    object get_accFocus();

    object get_accSelection();

    string get_accDefaultAction(object varChild);

    void accSelect(int flagsSelect, object varChild);

    /// <summary>
    /// The four out parameters give the location as left, top, width and height.
    /// </summary>
    void accLocation(out int left, out int top, out int width, out int height, object varChild);

    object accNavigate(int navDir, object varStart);

    object accHitTest(int left, int top);

    void accDoDefaultAction(object varChild);

    void set_accName(object varChild, string name);

    void set_accValue(object varChild, string value);
}
