// Stand-in for Windows Forms members of newer .NET that .NET Framework 4.8 and Mono lack:
// HighDpiMode with Application.SetHighDpiMode, and TextBox.PlaceholderText.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

internal enum HighDpiMode { SystemAware }

internal static class WindowsFormsStandIns
{
    private static readonly ConditionalWeakTable<TextBox, ToolTip> hints = new();

    extension(Application)
    {
        /// <summary>Mono has no DPI mode, so the mode is never set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>The hint shows as the box's tooltip; Text stays as the user typed it.</summary>
        public string PlaceholderText
        {
            get => hints.TryGetValue(box, out ToolTip? tip) ? tip.GetToolTip(box) : "";
            set => hints.GetValue(box, _ => new ToolTip { ShowAlways = true }).SetToolTip(box, value);
        }
    }
}
