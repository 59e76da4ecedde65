/*
 * The part of App that App.xaml would give: InitializeComponent merges the WinUI control styles
 * into the application's resources.
 */
using Microsoft.UI.Xaml.Controls;

namespace ChatAIBox;
public partial class App
{
    private void InitializeComponent() => Resources.MergedDictionaries.Add(new XamlControlsResources());
}
