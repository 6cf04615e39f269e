/*
 * Avalonia view that asks its view model to check for updates each time it is attached to the
 * logical tree.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using ZalleZo.LocalApp.GUI.ViewModels;

namespace ZalleZo.LocalApp.GUI.Views;

public partial class AppUpdatePageView : UserControl
{
    public AppUpdatePageView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        // The data context must already hold this view model when the view is attached, or the
        // cast or the call below fails.
        var viewModel = (AppUpdatePageViewModel)DataContext!;
        viewModel.CheckForUpdates();
    }
}
