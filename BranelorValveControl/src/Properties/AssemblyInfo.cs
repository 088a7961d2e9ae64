using System.Windows;

// Default control templates (ValveButton, TimeAxisControl) are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
