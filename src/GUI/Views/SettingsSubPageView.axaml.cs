using Avalonia.Controls;

namespace ZalleZo.LocalApp.GUI.Views;

/// <summary>
/// Interaction logic for SettingsSubPageView.axaml
/// </summary>
public partial class SettingsSubPageView : UserControl
{
    /// <summary>
    /// Initializes a new instance
    /// </summary>
    public SettingsSubPageView()
    {
        // Loads the paired XAML, where Save requires FormDirty and no portInput errors.
        InitializeComponent();
    }
}
