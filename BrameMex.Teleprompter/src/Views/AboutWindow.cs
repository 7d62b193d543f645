using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Views;

/// <summary>Version, copyright, licence and the third-party notices.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        DialogLook.Apply(this, "About BrameMex Teleprompter", 820, 660);

        var asm = Assembly.GetExecutingAssembly();
        var copyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "Copyright (c) BrameMex LLC";

        var root = new Grid { Margin = new Thickness(20) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A RowDefinition with no height is star-sized, so the licence row takes whatever height
        // the auto-sized header and button rows leave.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        // An icon that cannot be opened or decoded is only logged; the header then starts with the
        // text column and the dialog still opens.
        try
        {
            using var icon = AssetLoader.Open(new Uri("avares://BrameMex Teleprompter/Assets/Teleprompter.ico"));
            header.Children.Add(new Image
            {
                Source = new Avalonia.Media.Imaging.Bitmap(icon), Width = 48, Height = 48,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top
            });
        }
        catch (Exception ex)
        {
            AppLog.Write("About: the icon could not be read: " + ex.Message);
        }

        header.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "BrameMex Teleprompter", FontSize = 22, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "Version " + TeleprompterInfo.Full + "   ·   " + copyright, Foreground = DialogLook.Brush("Ink2") },
                new TextBlock
                {
                    Text = "A teleprompter for any screen: scripts from common file types, markup for what is spoken and what is not, keys of your choice, remotes, slides and voice follow. A BrameMex LLC program.",
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 640, Foreground = DialogLook.Brush("Ink3"), FontSize = 12
                }
            }
        });

        // The licence and notices are joined by a rule of 72 '=' characters set between blank
        // lines, and the combined text is passed with mono: true.
        var copy = DialogLook.Frame(DialogLook.ReadOnlyText(Resource(asm, "LICENSE.txt") + "\n\n" + new string('=', 72) + "\n\n" + Resource(asm, "THIRD-PARTY-NOTICES.txt"), mono: true));
        Grid.SetRow(copy, 1);

        var close = DialogLook.Close(this, "Close");
        Grid.SetRow(close, 2);

        root.Children.Add(header);
        root.Children.Add(copy);
        root.Children.Add(close);
        Content = root;
    }

    // The text files travel inside the build.
    private static string Resource(Assembly asm, string name)
    {
        // GetManifestResourceStream returns null when no resource has exactly this manifest name,
        // and then a placeholder sentence is shown instead of throwing.
        using var stream = asm.GetManifestResourceStream(name);
        return stream == null ? "(" + name + " is missing from this build.)" : new StreamReader(stream).ReadToEnd();
    }
}
