using Lorbenia.Core;
using Lorbenia.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Lorbenia.Desktop.Views;

public partial class CatalogView : UserControl
{
}
