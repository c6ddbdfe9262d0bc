/*
 * The Resource Pet: a small always-on-top companion in a corner of the screen. SetCharacter picks
 * one of the seven characters from the Settings page, and Update turns the scan's CPU and memory
 * load into the pet's mood, colour and figures. The pet can be dragged anywhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ProcessForgeUltimate;

public sealed class ResourcePetWindow : Window
{
    static readonly Dictionary<string, string> Faces = new() { ["Robot"] = "🤖", ["Nova"] = "🌟", ["Skye"] = "🐦", ["Atlas"] = "🦍", ["Teddy"] = "🧸", ["Cyberfox"] = "🦊", ["Thread Spider"] = "🕷" };
    readonly TextBlock face = new() { FontSize = 52, FontFamily = new FontFamily("Segoe UI Emoji"), HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock name = new() { FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(45, 226, 230)), HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock mood = new() { FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock load = new() { FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(159, 184, 216)), HorizontalAlignment = HorizontalAlignment.Center };
    readonly Border frame;
    public ResourcePetWindow()
    {
        Width = 180; Height = 170; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; panel.Children.Add(face); panel.Children.Add(name); panel.Children.Add(mood); panel.Children.Add(load);
        frame = new Border { Background = new SolidColorBrush(Color.FromArgb(235, 8, 14, 24)), BorderBrush = new SolidColorBrush(Color.FromRgb(38, 50, 71)), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(18), Padding = new Thickness(10), Child = panel };
        Content = frame; MouseLeftButtonDown += (_, _) => DragMove();
        // Starts in the bottom-right corner of the work area.
        var area = SystemParameters.WorkArea; Left = area.Right - Width - 24; Top = area.Bottom - Height - 24;
        SetCharacter("Robot");
    }
    /// <summary>
    /// An unknown name falls back to the robot's face but keeps its own name.
    /// </summary>
    public void SetCharacter(string character) { face.Text = Faces.GetValueOrDefault(character, Faces["Robot"]); name.Text = character.ToUpperInvariant(); }
    /// <summary>
    /// The higher of CPU and memory load sets the mood: relaxed below 60%, busy below 85%, then
    /// overheating, in green, amber and red.
    /// </summary>
    public void Update(ProcessSnapshot s)
    {
        var mem = s.TotalMemory == 0 ? 0 : s.UsedMemory * 100.0 / s.TotalMemory; var worst = Math.Max(s.TotalCpu, mem);
        var (text, color) = worst >= 85 ? ("Overheating!", Color.FromRgb(255, 124, 139)) : worst >= 60 ? ("Working hard", Color.FromRgb(255, 180, 84)) : ("Relaxed", Color.FromRgb(102, 242, 181));
        mood.Text = text; mood.Foreground = new SolidColorBrush(color); frame.BorderBrush = new SolidColorBrush(color);
        load.Text = $"CPU {s.TotalCpu:0}% • RAM {mem:0}%";
    }
}
