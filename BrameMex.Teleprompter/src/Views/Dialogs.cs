using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrameMex.Teleprompter.Views;

using System.Threading.Tasks;

/// the little questions this programme asks: a message, a yes or no, a yes,
/// no or cancel. Avalonia ships no message box, so this draws its own. Each
/// question lists the buttons it is answered with, in order.
public static class Dialogs
{
    /// <summary>
    /// One button that is the result, the default and the cancel at once, so Enter, Escape and a
    /// click all close it the same way.
    /// </summary>
    public static Task Message(Window owner, string text, string title) =>
        Run(owner, text, title, ("OK", true, true, true));

    public static async Task<bool> Confirm(Window owner, string text, string title,
        string yes = "Yes", string no = "No")
    {
        bool? answer = await Run(owner, text, title, (yes, true, true, false), (no, false, false, true));
        // A window closed by its title bar gives null, which counts as no, as does the no button.
        return answer == true;
    }

    /// yes, no and cancel: null when the question was cancelled
    public static Task<bool?> Ask(Window owner, string text, string title,
        string yes = "Yes", string no = "No", string cancel = "Cancel") =>
        Run(owner, text, title, (yes, true, true, false), (no, false, false, false), (cancel, null, false, true));

    private static Task<bool?> Run(Window owner, string text, string title,
        params (string Text, bool? Result, bool Default, bool Cancel)[] buttons)
    {
        // Off the UI thread, the whole call is replayed on it, since windows may only be made and
        // shown there.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => Run(owner, text, title, buttons));

        // ShowDialog needs a visible owner; without one the box is shown on
        // its own, centred on the screen, and answers when it is closed.
        var box = new MessageWindow(text, title, buttons);
        // A hidden or null owner would make ShowDialog fail, so the box is then shown without one.
        if (owner is not null && owner.IsVisible) return box.ShowDialog<bool?>(owner);

        box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        box.ShowInTaskbar = true;
        var done = new TaskCompletionSource<bool?>();
        // TrySetResult, as Closed could come after the result is already set; a box closed by its
        // title bar leaves Result at null.
        box.Closed += (_, _) => done.TrySetResult(box.Result);
        box.Show();
        return done.Task;
    }

    private sealed class MessageWindow : Window
    {
        public bool? Result { get; private set; }

        public MessageWindow(string text, string title,
            (string Text, bool? Result, bool Default, bool Cancel)[] buttons)
        {
            DialogLook.Apply(this, title, 480, 180);
            // A short message would otherwise be held at the 180 pixels Apply set as the floor.
            MinHeight = 0;  // small sizes sit under the application's own floor
            MaxHeight = 720;  // but no message box ever outgrows what fits on the screen
            // The fixed height from Apply is cleared so SizeToContent can size the window to its
            // text.
            ClearValue(HeightProperty);
            SizeToContent = SizeToContent.Height;
            CanResize = false;

            var root = new DockPanel { Margin = new Thickness(20) };

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            for (int i = 0; i < buttons.Length; i++)
            {
                (string label, bool? result, bool def, bool cancel) = buttons[i];
                // the default answer is the accented one
                var b = DialogLook.DialogButton(label, def);
                b.IsDefault = def;
                b.IsCancel = cancel;
                if (i > 0) b.Margin = new Thickness(8, 0, 0, 0);
                // Result is set as well as passed to Close, because a box shown without an owner
                // reads it from the property once Closed fires.
                b.Click += (_, _) => { Result = result; Close(result); };
                row.Children.Add(b);
            }
            DockPanel.SetDock(row, Dock.Bottom);
            root.Children.Add(row);

            // the message itself, selectable so it can be copied or read back;
            // it grows with the text where it fits, and where it does not it
            // scrolls instead of pushing the buttons off the window
            root.Children.Add(new ScrollViewer
            {
                Content = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, SelectionBrush = DialogLook.Brush("Select") },
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            });
            Content = root;

            // the default answer gets the focus once the window is open, so
            // the keyboard can answer right away
            Opened += (_, _) =>
            {
                // The default button if there is one, otherwise the first, so a list with no
                // default still gets the keyboard.
                Button? first = row.Children.OfType<Button>().FirstOrDefault(c => c.IsDefault)
                                ?? row.Children.OfType<Button>().FirstOrDefault();
                first?.Focus(NavigationMethod.Unspecified);
            };
        }
    }
}
