/*
 * The start-up splash: a borderless card with the brand and an indeterminate bar. RunAsync shows
 * it, waits a moment while the app starts and then closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ProcessForgeUltimate;

public sealed class SplashWindow : Window
{
    public SplashWindow()
    {
        // Borderless and transparent so that only the rounded Border shows. It is topmost and kept
        // out of the taskbar, so it sits above other windows during start-up without adding a
        // taskbar button.
        Width = 460; Height = 240; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen; Topmost = true; ShowInTaskbar = false;
        var cyan = new SolidColorBrush(Color.FromRgb(45, 226, 230));
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40, 0, 40, 0) };
        panel.Children.Add(new TextBlock { Text = "PROCESSFORGE", FontSize = 36, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(244, 247, 251)) });
        panel.Children.Add(new TextBlock { Text = "U L T I M A T E", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = cyan, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "Starting the process engine…", Foreground = new SolidColorBrush(Color.FromRgb(159, 184, 216)), Margin = new Thickness(0, 26, 0, 8) });
        // An indeterminate bar animates with no progress value, because the splash does not track
        // how far start-up has got.
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = cyan, Background = new SolidColorBrush(Color.FromRgb(38, 50, 71)), BorderThickness = new Thickness(0) });
        Content = new Border { Background = new SolidColorBrush(Color.FromRgb(8, 11, 18)), BorderBrush = cyan, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = panel };
    }
    /// <summary>
    /// The wait is a fixed 1.5 seconds, not tied to any start-up work. Awaiting the delay leaves
    /// the dispatcher free, so the bar keeps animating. After Close, WPF does not allow the same
    /// window to be shown again, so each instance runs once.
    /// </summary>
    public async Task RunAsync() { Show(); await Task.Delay(1500); Close(); }
}
