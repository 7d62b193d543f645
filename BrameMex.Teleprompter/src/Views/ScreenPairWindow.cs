/*
 * Shows how a device pairs with this computer: a QR image, the addresses with port, and the pair
 * code, all read from the MainViewModel. Refresh fills these in once at construction and again on
 * each ScreensChanged event. The handler is removed when the window closes, so the view model
 * stops holding a reference to it. While the screen service is off, the code and image are cleared
 * and a hint is shown in the address slot instead.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// The code a device connects with, as a QR image to scan and as a typed address.
/// </summary>
public sealed class ScreenPairWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly Image _qr;
    private readonly TextBlock _code;
    private readonly TextBlock _address;

    public ScreenPairWindow(MainViewModel vm)
    {
        _vm = vm;
        DialogLook.Apply(this, "Connect a phone or tablet", 460, 640);

        var body = new StackPanel { Margin = new Avalonia.Thickness(20) };
        body.Children.Add(new TextBlock { Text = "In Teleprompter by BrameMex on the device, choose Connect to a computer, then Scan a code, and point it at this square.", TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 12) });

        _qr = new Image { Width = 280, Height = 280, HorizontalAlignment = HorizontalAlignment.Center };
        // Without interpolation, the small QR bitmap is scaled up to 280 pixels with hard module
        // edges instead of blurred ones.
        RenderOptions.SetBitmapInterpolationMode(_qr, BitmapInterpolationMode.None);
        // The white border keeps a light quiet zone around the code whatever the theme, which
        // scanners need to find it.
        body.Children.Add(new Border { Background = Brushes.White, Padding = new Avalonia.Thickness(10), HorizontalAlignment = HorizontalAlignment.Center, Child = _qr, Margin = new Avalonia.Thickness(0, 0, 0, 14) });

        body.Children.Add(new TextBlock { Text = "Or choose Type an address on the device, and enter:", TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 6) });
        _address = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = DialogLook.Font("MonoFont"), Foreground = DialogLook.Brush("Accent") };
        body.Children.Add(_address);

        _code = new TextBlock { FontFamily = DialogLook.Font("MonoFont"), FontSize = 26, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 4, 0, 8) };
        body.Children.Add(_code);

        body.Children.Add(new TextBlock { Text = "The code works once and changes after that. A device that connects with it needs no further Allow.", TextWrapping = TextWrapping.Wrap, Foreground = DialogLook.Brush("Ink3"), FontSize = 12, Margin = new Avalonia.Thickness(0, 0, 0, 12) });

        body.Children.Add(DialogLook.Close(this, "Close"));
        Content = new ScrollViewer { Content = body };
        Refresh();
        // The code changes after each use, so the window must redraw whenever the view model
        // reports a change.
        vm.ScreensChanged += Refresh;
        Closed += (_, _) => vm.ScreensChanged -= Refresh;
    }

    private void Refresh()
    {
        // The old bitmap is released before it is cleared or replaced, so repeated refreshes do not
        // keep every earlier QR image in memory.
        if (_qr.Source is IDisposable old) old.Dispose();
        // The image is already disposed at this point, so clearing Source below leaves no released
        // bitmap on screen.
        if (!_vm.ScreensRunning)
        {
            _code.Text = "";
            _address.Text = "Switch on Let phones and tablets connect on the Remotes tab first.";
            _qr.Source = null;
            return;
        }
        _code.Text = "Code " + _vm.ScreenPairCode;
        // Each address gets its own line with the same port appended, so a machine with two
        // addresses shows two typed choices.
        _address.Text = string.Join("\n", _vm.ScreenAddresses.Select(a => $"{a}:{_vm.ScreensPort}"));
        // The using statement disposes the stream when Refresh returns, after the Bitmap has been
        // built from the QR bytes.
        using var ms = new MemoryStream(_vm.ScreenPairQr());
        _qr.Source = new Bitmap(ms);
    }
}
