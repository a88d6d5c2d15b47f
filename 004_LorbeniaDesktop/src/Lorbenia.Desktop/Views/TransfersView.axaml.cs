/*
 * A user control whose constructor only builds its visual content from its paired Avalonia markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
#nullable enable
#pragma warning disable 169, 414
namespace Lorbenia.Desktop.Views
{
    public partial class TransfersView: UserControl
    {
        public TransfersView()
        {
            // This must run before any named child controls are used, because it creates them.
            this.InitializeComponent();
        }    }
}
