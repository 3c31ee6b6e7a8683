/*
 * Avalonia user control whose visual content is defined entirely in its paired XAML markup, with
 * no logic of its own beyond loading that markup.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;
using SolviTra.Avalonia.Infrastructure.Localization;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views
{
    public partial class DataSetLabelInfomationView : UserControl
    {
        public DataSetLabelInfomationView()
        {
            // Builds the child control tree from the XAML, so named elements exist only after this
            // call returns.
            InitializeComponent();
        }
    }
}
