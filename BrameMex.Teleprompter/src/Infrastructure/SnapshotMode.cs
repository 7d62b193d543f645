using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;

namespace BrameMex.Teleprompter.Infrastructure;

/// <summary>
/// Snapshot mode: saves the main window, the preview and each dialog as PNG files, then closes
/// the application. A suffix in the file name says what was saved (-preview, -settings, -about,
/// -keys, -keysettings, -markup, -markuphelp, -whatsnew, -setup, -feedback, -feedback-privacy).
/// </summary>
public static class SnapshotMode
{
	public static bool Active { get; set; }

	/// <summary>
	/// Puts a window off the screen, not activated and kept out of the taskbar.
	/// </summary>
	public static void Prepare(Window w)
	{
		PutOffScreen(w, -30000, -30000);
		w.ShowActivated = false;
		w.ShowInTaskbar = false;
	}

	/// <summary>
	/// Moves a window to a test place off the screen, and again once it has opened.
	/// </summary>
	public static void PutOffScreen(Window w, double left, double top)
	{
		PixelPoint place = TestPlace(w, left, top);
		w.WindowStartupLocation = WindowStartupLocation.Manual;
		w.Position = place;
		// Set again on Opened because the platform may move the window while showing it.
		w.Opened += (_, _) => w.Position = place;
	}

	/// <summary>
	/// True when a position is one of the test places off the screen.
	/// </summary>
	public static bool IsTestPlace(double left, double top)
	{
		// Either coordinate at -20000 or beyond counts, matching the range TestPlace returns.
		return left <= -20000 || top <= -20000;
	}

	/// <summary>
	/// A place off the screen. On Windows it lies past the left of the leftmost screen, or past
	/// the right of the rightmost one; elsewhere it uses fixed negative coordinates.
	/// </summary>
	public static PixelPoint TestPlace(TopLevel w, double left, double top)
	{
		// Top is clamped to -30000..-20000; for example 0 gives -20000 and -50000 gives -30000.
		int y = (int)Math.Max(-30000, Math.Min(top, -20000));
		IReadOnlyList<Screen>? all = w.Screens?.All;
		// Without screen data, or off Windows, left is clamped the same way as top.
		if (!OperatingSystem.IsWindows() || w.Screens?.Primary is not { } primary || all is not { Count: > 0 })
		{
			return new PixelPoint((int)Math.Max(-30000, Math.Min(left, -20000)), y);
		}

		Screen leftmost = all.MinBy(s => s.Bounds.X)!;
		Screen rightmost = all.MaxBy(s => s.Bounds.Right)!;
		// The window goes beside a screen with the primary screen's scaling where it can, and
		// otherwise to the left.
		if (leftmost.Scaling == primary.Scaling || rightmost.Scaling != primary.Scaling)
		{
			// Past the leftmost screen unless only the rightmost one has the primary screen's scaling.
			return new PixelPoint(Math.Max(leftmost.Bounds.X - 20000, -31000), y);
		}
		// 20000 pixels past the rightmost edge, but never above 29000.
		return new PixelPoint(Math.Min(rightmost.Bounds.Right + 20000, 29000), y);
	}

	public static async void Run(MainWindow main, string path, double delaySeconds)
	{
		try
		{
			// The delay lets the main window finish layout and loading before the first picture.
			await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
			// One frame step at 60 frames a second so the prompter draws its current state.
			main.Vm.Frame(1.0 / 60.0);
			// The words that frame placed are measured before the pictures are taken.
			main.UpdateLayout();
			// For "out/shot.png" the stem is "out/shot", giving names like "out/shot-about.png".
			string stem = Path.Combine(Path.GetDirectoryName(path) ?? ".", Path.GetFileNameWithoutExtension(path));
			Save(main, path);
			SaveElement(main.PreviewSurface, stem + "-preview.png");
			foreach ((Window dialog, string name) in new (Window, string)[] {
				(new BrameMex.Teleprompter.Views.SettingsWindow(main.Vm), "settings"),
				(new BrameMex.Teleprompter.Views.AboutWindow(), "about"),
				(new BrameMex.Teleprompter.Views.KeysWindow(main.Vm.Settings.Keys), "keys"),
				(new BrameMex.Teleprompter.Views.KeysSettingsWindow(main.Vm), "keysettings"),
				(new BrameMex.Teleprompter.Views.MarkupRulesWindow(main.Vm), "markup"),
				(new BrameMex.Teleprompter.Views.InfoWindow("The prompter markup",
					"""
					Every script is plain text. Each piece of text is one kind, and the Filters panel shows, dims or hides each kind on the prompter and, separately, in the preview.

					SPOKEN          everything not marked otherwise
					DIRECTION       [smile]   [hold up the box]
					NOTE            {{check the price}}   <<also a note>>
					                a line starting with >   or with NOTE:
					SPEAKER         JOE: at the start of a line (one to four words in capitals, then a colon)
					SECTION         # Title   ## Smaller title   ### Smaller still
					BRACKETS        (text), only when Tools > Markup rules switches that rule on
					COMMENT         <!-- never shown -->   or a line starting with //

					LOOK
					**bold**   *italic*   ++underline++   ~~struck~~   ==highlight==   `fixed width`
					{red}coloured{/}   {#FF8800}any colour{/}
					Colour names: red, orange, yellow, green, blue, purple, pink, cyan, gray, white, black.

					BLOCKS
					A blank line starts a new paragraph. Single line breaks stay as they are typed.
					---  (or *** or ===) on a line of its own: a slide break.
					- item   * item   1. item: list items.

					CUES (the prompter acts on them as they reach the reading line)
					[pause]          hold for the pause length in Settings > Speed
					[pause 3]        hold for 3 seconds
					[stop]           stop until Play
					[speed 120%]     120 percent of the speed set, from here on ([speed 100%] goes back)
					[mark Price]     a mark: Ctrl+1 to Ctrl+9 and the Sections panel jump to marks

					A backslash makes a mark character plain: \[ \* \{ \#

					Files in other formats (Word, OpenDocument, rich text, web pages, PDF, PowerPoint, subtitles, Fountain screenplays,
					e-books, spreadsheets saved as CSV) are read into this markup when they are opened. Headings, bold, italic,
					highlights, colours and comments come with them. The original file is never changed.
					"""), "markuphelp"),
				(new BrameMex.AppKit.Avalonia.WhatsNewWindow(
					BrameMex.Teleprompter.Engine.TeleprompterInfo.Version,
					BrameMex.AppKit.Updates.WhatsNew.Load(BrameMex.AppKit.Updates.WhatsNew.PathHere)), "whatsnew"),
				(new BrameMex.Teleprompter.Views.SetupCheckWindow(main.Vm, firstRun: false), "setup"),
				(main.Feedback.CreateForSnapshot("feedback"), "feedback"),
				(main.Feedback.CreateForSnapshot("privacy"), "feedback-privacy")})
			{
				Prepare(dialog);
				dialog.Show();
				// The setup window gets 4 seconds, since it presumably needs longer to settle; the
				// others get 0.8.
				await Task.Delay(name == "setup" ? 4000 : 800);
				Save(dialog, stem + "-" + name + ".png");
				// Feedback windows close through CloseQuietly instead of Close.
				if (dialog is BrameMex.AppKit.Avalonia.Feedback.FeedbackWindow feedback) feedback.CloseQuietly();
				else dialog.Close();
			}
		}
		catch (Exception e)
		{
			// Any failure goes to a text file beside the target path; the application still closes
			// below.
			File.WriteAllText(path + ".error.txt", e.ToString());
		}
		// Reached on success and on failure alike, so snapshot mode always ends the application.
		main.CloseNow();
	}

	public static void Save(Window w, string path)
	{
		// The window's first visual child is drawn, so its chrome is not included; the content is
		// used if there is none.
		Control? root = w.GetVisualChildren().OfType<Control>().FirstOrDefault() ?? w.Content as Control;
		if (root is null) return;
		SaveVisual(root, w.Background, path);
	}

	public static void SaveElement(Control e, string path)
	{
		SaveVisual(e, Brushes.Black, path);
	}

	private static void SaveVisual(Control root, IBrush? background, string path)
	{
		int pxw = (int)Math.Ceiling(root.Bounds.Width);
		int pxh = (int)Math.Ceiling(root.Bounds.Height);
		// A control not yet laid out has zero size and produces no file.
		if (pxw <= 0 || pxh <= 0) return;
		PixelSize size = new(pxw, pxh);
		Vector dpi = new(96, 96);
		using RenderTargetBitmap rtb = new(size, dpi);
		// Rendered alone first, then drawn over a filled background, so transparent areas come out
		// in the window colour, or black when it has none.
		rtb.Render(root);
		using RenderTargetBitmap bmp = new(size, dpi);
		using (DrawingContext dc = bmp.CreateDrawingContext())
		{
			Rect rect = new(0, 0, pxw, pxh);
			dc.FillRectangle(background ?? Brushes.Black, rect);
			dc.DrawImage(rtb, rect);
		}
		// Creates the output folder when it is missing; a relative path is resolved against the
		// current directory.
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		bmp.Save(path, PngBitmapEncoderOptions.Default);
	}
}
