/*
 * Code-behind for a user control whose constructor loads its XAML-defined content.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Transformation;

namespace ZalleZo.LocalApp.GUI.Views;

public partial class SubPageContainerView : UserControl
{
    public SubPageContainerView()
    {
        InitializeComponent();
    }
}
