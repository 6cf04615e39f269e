/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using ZalleZo.LocalApp.GUI.ViewModels;

namespace ZalleZo.LocalApp.GUI.Views;

public partial class CompanyIdPageView : UserControl
{
    public CompanyIdPageView()
    {
        InitializeComponent();
    }
}
