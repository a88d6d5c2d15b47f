namespace Lorbenia.Desktop.Infrastructure;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;

/// <summary>
/// A frosted backdrop behind every scrim. The blur lands on the siblings *before* the branch
/// holding the scrim, in the nearest panel above it that holds more than one child.
/// </summary>
public static class Frost
{
    private const double Radius = 22;

    public static bool Enabled { get; set; }

    /// <summary>
    /// Wired once at startup: a scrim changing visibility or finishing loading walks the scrim's
    /// chain again.
    /// </summary>
    public static void Start()
    {
        Visual.IsVisibleProperty.Changed.AddClassHandler<Panel>((scrim, _) =>
        {
            // Only panels carrying the scrim class take part.
            if (scrim.Classes.Contains("scrim")) Sync(scrim);
        });
        Control.LoadedEvent.AddClassHandler<Panel>((scrim, _) =>
        {
            if (scrim.Classes.Contains("scrim")) Sync(scrim);
        });
    }

    private static void Sync(Panel scrim)
    {
        Visual branch = scrim;
        while (branch.GetVisualParent() is { } parent)
        {
            // Single-child panels are skipped and the walk keeps climbing.
            if (parent is Panel nest && nest.Children is { Count: > 1 })
            {
                // A hidden scrim, or Enabled being off, clears the blur by assigning null.
                var effect = scrim.IsVisible && Enabled ? new BlurEffect { Radius = Radius } : null;
                // Siblings after the branch draw on top of it, so they stay sharp.
                foreach (var sibling in nest.Children.TakeWhile(c => c != branch))
                    sibling.Effect = effect;
                // Only the nearest qualifying panel is touched.
                return;
            }
            branch = parent;
        }
    }
}
