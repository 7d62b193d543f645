using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrameMex.Teleprompter.Views;

/// one document in a window of its own, such as About: a heading, the text
/// in a frame, and a button to close it.
public sealed class InfoWindow : Window
{
    public InfoWindow(string title, string body)
    {
        // At 720 by 640, Apply's floor is 420 by 260, so the window can be shrunk to that and no
        // further.
        DialogLook.Apply(this, title, 720, 640);

        var root = new Grid { Margin = new Thickness(20) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The middle row takes all the space left, so the document grows and shrinks with the
        // window while heading and button keep their size.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 12) };

        var doc = DialogLook.Frame(DialogLook.ReadOnlyText(body, false));
        Grid.SetRow(doc, 1);

        var done = DialogLook.Close(this);
        Grid.SetRow(done, 2);

        root.Children.Add(header);
        root.Children.Add(doc);
        root.Children.Add(done);
        Content = root;
    }
}
