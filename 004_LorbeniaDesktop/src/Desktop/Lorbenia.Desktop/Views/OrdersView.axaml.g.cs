#pragma warning disable 1591
namespace Lorbenia.Desktop.Views {
    
    
    /// <summary>
    /// OrdersView
    /// </summary>
    public partial class OrdersView : global::Avalonia.Controls.UserControl
    {
        
        private partial class OrderLineTemplates
        {
            
            public static object ModifierNote(global::System.IServiceProvider p)
            {
                global::Avalonia.Controls.TextBlock obj = new global::Avalonia.Controls.TextBlock();
                obj.Classes.Add("caption");
                obj.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding());
                obj.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                return obj;
            }
        }
    }
}
