/*
 * Supplies MainWindow's static display resources and its small event relays. The resources are a
 * font-list row template, a font-name converter, filter rows that pair each text class with a
 * label and a sample, and two fixed highlight brushes. The handlers send session font changes,
 * follow stops, moves and resizes on to other window methods.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Infrastructure;

namespace BrameMex.Teleprompter
{
    public partial class MainWindow : Window
    {
        // Each row of the font boxes shows the font's name rendered in that very font.
        static readonly FuncDataTemplate<string> FontNameTemplate = new FuncDataTemplate<string>((name, _) =>
        {
            var block = new TextBlock { Text = name };
            // A null or empty name falls back to FontFamily.Default, so no FontFamily is built
            // from an empty string.
            block.FontFamily = string.IsNullOrEmpty(name) ? FontFamily.Default : new FontFamily(name);
            // Lets glyphs that extend past the block's box draw without being cut off.
            block.ClipToBounds = false;
            // The values set above only cover the item the row was built for. These bindings keep
            // text and font in step when a recycled row (the true below) gets a different name.
            block[!TextBlock.TextProperty] = new Binding(".");
            block[!TextBlock.FontFamilyProperty] = new Binding(".") { Converter = FontFromName };
            return block;
        }, true);

        /// <summary>
        /// Declared after the template, but the template lambda reads this field only when a row is
        /// built, so it is already assigned by then.
        /// </summary>
        static readonly FuncValueConverter<string, FontFamily> FontFromName = new FuncValueConverter<string, FontFamily>(
            name => string.IsNullOrEmpty(name) ? FontFamily.Default : new FontFamily(name));

        static readonly (TextClass Class, string Label, string Sample)[] FilterRows =
        {
            (TextClass.Spoken, "Spoken", "words to say"),
            (TextClass.Direction, "Directions", "[smile]"),
            (TextClass.Note, "Notes", "{{note}}  > note"),
            (TextClass.Speaker, "Speakers", "JOE:"),
            (TextClass.Title, "Section titles", "# Title"),
            (TextClass.Bracket, "Brackets", "(aside)"),
        };

        static readonly IBrush SkippedInk = new ImmutableSolidColorBrush(Color.FromRgb(245, 166, 35));
        static readonly IBrush ChangedInk = new ImmutableSolidColorBrush(Color.FromRgb(229, 72, 77));

        Window HostWindow()
        {
            return this;
        }

        void OnSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a FontFamily change refreshes the quick font display. Other session properties
            // are ignored here.
            if (e.PropertyName == "FontFamily") ShowQuickFont();
        }

        void StopFollowing()
        {
            FollowNow(false);
        }

        void ActivateEditor()
        {
            Activate();
            Editor.Focus();
        }

        void Notify(string text)
        {
            // While SnapshotMode is active or the window is off screen, the message is dropped
            // rather than queued.
            if (SnapshotMode.Active || OffScreen) return;
            BrameMex.Teleprompter.Views.Dialogs.Message(this, text, "BrameMex Teleprompter");
        }

        void OnFollowStopped(object sender, EventArgs e)
        {
            FollowNow(false);
        }

        void OnMoved(object sender, PixelPointEventArgs e)
        {
            RememberNormalBounds();
        }

        void OnResized(object sender, WindowResizedEventArgs e)
        {
            RememberNormalBounds();
        }
    }
}
