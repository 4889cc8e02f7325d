/*
 * Shows a fixed text as selectable text under a given title. Its URI carries the whole text,
 * escaped, so a panel rebuilt from the URI has the same content.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

class TextPanel : IPanel
{
    public static string UriStart = "ixdator://text/";
    
    string title;
    string content;

    public TextPanel(string title, string text)
    {
        this.title = title;
        this.content = text;
    }

    public void DrawGui(Gui gui, bool focused)
    {
        // The text layout is prepared again on every frame from the stored content.
        var layoutedPrep = gui.PrepareTextLayouted(content);
        gui.DrawSelectableText(ref layoutedPrep);
    }
    
    public string GetTitle()
    {
        return title;
    }
    
    public string GetUri()
    {
        return ConstructUri(content);
    }
    
    public static string ConstructUri(string text)
    {
        return UriStart + Uri.EscapeDataString(text);
    }
    
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (!uri.StartsWith(UriStart, StringComparison.OrdinalIgnoreCase))
            return null;

        var escaped = Uri.UnescapeDataString(uri.Substring(UriStart.Length));
        // The title is not part of the URI, so a rebuilt panel is always titled "Text".
        return new TextPanel("Text", escaped);
    }
}
