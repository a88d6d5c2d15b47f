/*
 * Avalonia user control whose constructor only loads its paired AXAML markup.
 */
using Avalonia.Controls;
namespace Lorbenia.Desktop.Views;
public partial class StockView : UserControl
 {
  /// <summary>
  /// InitializeComponent builds the controls that the AXAML declares.
  /// </summary>
  public StockView() => InitializeComponent();
 }
