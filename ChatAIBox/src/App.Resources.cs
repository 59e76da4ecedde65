/*
 * The part of App that App.xaml would give: InitializeComponent merges the WinUI control styles
 * into the application's resources, and App answers XAML type lookups through the WinUI
 * controls' metadata provider, so their styles and templates resolve.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace ChatAIBox;
public partial class App : IXamlMetadataProvider
{
    /// <summary>
    /// Made on the first lookup, once the application object exists.
    /// </summary>
    private XamlControlsXamlMetaDataProvider? controlsProvider;
    private XamlControlsXamlMetaDataProvider ControlsProvider => controlsProvider ??= new();

    private void InitializeComponent() => Resources.MergedDictionaries.Add(new XamlControlsResources());

    public IXamlType GetXamlType(Type type) => ControlsProvider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => ControlsProvider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsProvider.GetXmlnsDefinitions();
}
