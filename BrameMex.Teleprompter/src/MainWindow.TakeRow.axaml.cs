/*
 * Builds the data template that turns each TakeRow into one line of the main window's take list.
 * The line is a three-column grid whose cells bind to the row's Time, Kind, Brush and Text. The
 * time takes its colour and font from resources looked up on the window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace BrameMex.Teleprompter;

public partial class MainWindow : Window
{
    // One row of the take list: the time, the kind in its own colour, then the text.
    IDataTemplate TakeRowTemplate() => new FuncDataTemplate<TakeRow> ((_, _) =>
    {
        // The fixed 44 and 66 pixel columns keep times and kinds lined up from row to row, while
        // the text column takes the rest of the width and wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition (new GridLength (44, GridUnitType.Pixel)),
                new ColumnDefinition (new GridLength (66, GridUnitType.Pixel)),
                new ColumnDefinition (new GridLength (1, GridUnitType.Star)),
            },
        };

        var time = new TextBlock();
        time.Bind (TextBlock.TextProperty, new Binding ("Time"));
        time.Foreground = this.FindResource ("Ink3") as IBrush;
        // If MonoFont is missing or is not a FontFamily, the time keeps the inherited font.
        if (this.FindResource ("MonoFont") is FontFamily mono) time.FontFamily = mono;
        grid.Children.Add (time);

        var kind = new TextBlock { FontWeight = FontWeight.SemiBold };
        Grid.SetColumn (kind, 1);
        kind.Bind (TextBlock.TextProperty, new Binding ("Kind"));
        kind.Bind (TextBlock.ForegroundProperty, new Binding ("Brush"));
        grid.Children.Add (kind);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn (text, 2);
        text.Bind (TextBlock.TextProperty, new Binding ("Text"));
        grid.Children.Add (text);

        return grid;
    });
}
