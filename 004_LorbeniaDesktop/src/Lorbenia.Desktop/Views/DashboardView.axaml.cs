/*
 * Builds small Avalonia control trees in code, one per static method, each taking a service
 * provider it ignores and returning the root control as object. Values come from ReflectionBinding
 * paths resolved by name against the data context at run time, so the bound items must expose
 * IsSuccess, ResponseStatus, Tone or Name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views
{
    public partial class DashboardView : UserControl
    {
        private partial class DashboardTemplates
        {
            public static object StatusChip(IServiceProvider _)
            {
                var border = new Border { VerticalAlignment = VerticalAlignment.Center };
                border.Classes.Add("chip");
                // Both classes read the same IsSuccess value through separate converters, so the
                // Conv converters alone decide whether success, danger, both or neither is set.
                border.BindClass("success", new ReflectionBinding("IsSuccess") { Converter = Conv.IsSuccess }, null);
                border.BindClass("danger", new ReflectionBinding("IsSuccess") { Converter = Conv.IsDanger }, null);

                var text = new TextBlock();
                border.Child = text;
                // A misspelled or missing ResponseStatus property shows up only at run time,
                // because reflection bindings are not checked when compiling.
                text.Bind(TextBlock.TextProperty, new ReflectionBinding("ResponseStatus"));
                return border;
            }

            public static object LegendPanel(IServiceProvider _)
            {
                // Starts empty; children added to it line up left to right, 18 units apart.
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 18
                };
            }

            public static object LegendItem(IServiceProvider _)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                var dot = new Dot
                {
                    Width = 10,
                    Height = 10
                };
                panel.Children.Add(dot);
                // The dot is fixed at 10 by 10 and only its Tone follows the item.
                dot.Bind(Dot.ToneProperty, new ReflectionBinding("Tone"));
                dot.VerticalAlignment = VerticalAlignment.Center;

                var caption = new TextBlock();
                panel.Children.Add(caption);
                caption.Classes.Add("caption");
                caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
                return panel;
            }

            public static object KpiPanel(IServiceProvider _)
            {
                // With four columns, six children give two rows, the second holding two cells, and
                // every cell gets the same size.
                return new UniformGrid
                {
                    Columns = 4,
                    ColumnSpacing = 12,
                    VerticalAlignment = VerticalAlignment.Top
                };
            }
        }
    }
}
