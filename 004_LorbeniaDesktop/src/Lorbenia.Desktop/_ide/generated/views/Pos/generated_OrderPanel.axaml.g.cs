#pragma warning disable 1591

using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views.Pos {
    
    
    /// <summary>
    /// OrderPanel
    /// </summary>
    public partial class OrderPanel : UserControl {
        
        private partial class XamlClosure_37 {
            
            public static object Build_2(IServiceProvider serviceProvider) {
                var textBlock = new TextBlock();
                textBlock.BeginInit();
                textBlock.Classes.Add("caption");
                textBlock.Bind(TextBlock.TextProperty, new Binding("AgeMinutes"));
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.EndInit();
                return textBlock;
            }
        }
    }
}

#pragma warning restore 1591
