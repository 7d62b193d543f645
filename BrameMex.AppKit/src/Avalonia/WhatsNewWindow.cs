/*
 * Lists the given entries in the order passed, one card per version with its date when present and
 * one bullet per change, under a heading naming the current version, all in a scrolling page.
 */
using Avalonia.Controls;
using BrameMex.AppKit.Updates;

namespace BrameMex.AppKit.Avalonia;

/// <summary>Each version's date and changes, newest first, as the what's-new file lists them.</summary>
public sealed class WhatsNewWindow : Window
{
    public WhatsNewWindow(string version, IReadOnlyList<WhatsNewEntry> entries)
    {
        Panel.Apply(this, "What's new", 640, 560);
        var list = new StackPanel { Spacing = 10 };
        list.Children.Add(Panel.Heading("What's new in version " + version));
        // An empty list still gets a line, so the window is never blank.
        if (entries.Count == 0) list.Children.Add(Panel.Text("No list of changes came with this version.", "Ink2"));
        foreach (var entry in entries)
        {
            var card = new StackPanel { Spacing = 4 };
            card.Children.Add(Panel.Text("Version " + entry.Version + (entry.Date is { Length: > 0 } ? "  ·  " + entry.Date : ""), bold: true));
            // Null Items count as none, and the card then shows only its version line.
            foreach (var item in entry.Items ?? []) card.Children.Add(Panel.Text("•  " + item, "Ink2"));
            list.Children.Add(Panel.Card(card));
        }
        Content = Panel.Page(new ScrollViewer { Content = list }, Panel.MakeButton("Close", true, Close));
    }
}
