/*
 * Builds the blocking setup window shown when the uinput preflight or host creation fails. It
 * displays the error message and the fixed fix command with a copy button. Its buttons report back
 * to App through two callbacks supplied at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RalteVik.Companion.AvaloniaShell;

/// <summary>Blocker screen when /dev/uinput is missing or not accessible to our user. Shows the
/// exact one-time fix command with a copy button, then retries once the user has run it.</summary>
internal sealed class PermissionErrorWindow : Window
{
    /// <summary>
    /// Set by App through an object initializer; when one is null, its button does nothing,
    /// although Retry still closes the window.
    /// </summary>
    public Action? RetryRequested { get; init; }
    public Action? QuitRequested { get; init; }

    public PermissionErrorWindow(string message, WindowIcon icon)
    {
        Title = "Gamepad Pro — one-time setup needed";
        Icon = icon;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x08, 0x17));

        var commandBox = new TextBox
        {
            Text = UinputPreflight.FixCommand,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("monospace")
        };
        var copyButton = new Button { Content = "Copy command" };
        // The label changes to "Copied ✓" even when no clipboard was available.
        copyButton.Click += async (_, _) =>
        {
            var clipboard = Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(UinputPreflight.FixCommand);
            copyButton.Content = "Copied ✓";
        };

        var retryButton = new Button { Content = "Retry" };
        // The window closes before retrying; if the problem persists, TryStart opens a new window
        // of this type.
        retryButton.Click += (_, _) =>
        {
            Close();
            RetryRequested?.Invoke();
        };

        var quitButton = new Button { Content = "Quit" };
        // Quit does not close this window itself and relies on the app shutting down.
        quitButton.Click += (_, _) => QuitRequested?.Invoke();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = "Gamepad Pro needs access to /dev/uinput to create its virtual controller.",
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                },
                new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "Run this once in a terminal, then press Retry:",
                    TextWrapping = TextWrapping.Wrap
                },
                commandBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { copyButton, retryButton, quitButton }
                }
            }
        };
    }
}
