/*
 * Shows an eight-page translated tutorial in a draggable window with a title line, a scrolling
 * paragraph and Previous / Open editor / Next buttons. Open builds the window and caches its text
 * and scroll elements in static fields. Go moves the page index and rewrites those elements. The
 * close callback clears every field, so IsOpen turns false and the next Open rebuilds from the
 * first page.
 */
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;

namespace MelsaNex.IslandTools;

/// <summary>Step-by-step tutorial of the island editor, in our own UIKit window. Navigated with the
/// Previous/Next buttons; text comes from the active translation so it shows in your language.</summary>
internal static class HelpWindow
{
    private const int PageCount = 8;

    private static UiWindow? _win;
    private static UiText? _title, _body;
    private static UiScroll? _scroll;
    private static int _page;

    /// <summary>
    /// The page index is zero-based, but the counter and translation keys are one-based: index 2
    /// gives "3/8" followed by the text of help.t3.
    /// </summary>
    private static string Title(int page) => $"{page + 1}/{PageCount}  {Tx.T($"help.t{page + 1}")}";

    private static string Page(int page) => Tx.T($"help.p{page + 1}");

    internal static bool IsOpen => _win != null;

    internal static void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    internal static void Close() => _win?.Close();

    internal static void Open()
    {
        // A second Open only raises the existing window and keeps the current page.
        if (IsOpen) { _win!.BringToFront(); return; }
        _page = 0;
        _win = Windows.Ui?.Custom.Window(w => { w.Title(Tx.T("help.title")).Size(760, 600).Position(140, 90).Draggable(true).Closable(true)
            .Fullscreenable(true).FullscreenButton();
            w.OnClose(() => { _win = null; _body = null; _title = null; _scroll = null; });

            _title = w.Body.Text(Title(0))?.Size(22).Color(new UnityEngine.Color(1f, 0.82f, 0.45f, 1f));
            _scroll = w.Body.Scroll(s => _body = s.Paragraph(Page(0))?.Size(18))?.FillWidth().FillHeight();

            w.Body.Row(r =>
            {
                r.Button(Tx.T("help.previous"), () => Go(-1))?.FillWidth();
                r.Button(Tx.T("help.openEditor"), EditorWindow.Open)?.FillWidth();
                r.Button(Tx.T("help.next"), () => Go(1))?.FillWidth();
            })?.Height(36);
        });
    }

    private static void Go(int d)
    {
        // Clamping keeps the index within 0..7, so Previous on the first page or Next on the last
        // just redraws the same page.
        _page = UnityEngine.Mathf.Clamp(_page + d, 0, PageCount - 1);
        if (_title != null) _title.Value = Title(_page);
        if (_body != null) _body.Value = Page(_page);
        // Each new page starts scrolled to its top rather than at the previous page's offset.
        _scroll?.ToTop();
    }
}
