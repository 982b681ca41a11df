using System.Reflection;
using System.Xml.Linq;
using Microsoft.UI.Xaml;
using Xunit;

namespace QuataLix.Tests;

/// <summary>
/// The window's view (MainWindow.xaml, read at run time) keeps every element the window declares:
/// a declared element with no match in the view would stay null and fail at first use.
/// </summary>
public class MainWindowViewTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    [Fact]
    public void View_holds_every_declared_element_by_name_and_type()
    {
        var view = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "MainWindow.xaml"));
        var named = view.Descendants()
            .Where(e => e.Attribute(X + "Name") != null)
            .ToDictionary(e => (string)e.Attribute(X + "Name")!, e => e.Name);

        // The view's elements are the window's PascalCase fields; its own state fields start with "_".
        var declared = typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => char.IsUpper(f.Name[0]) && typeof(DependencyObject).IsAssignableFrom(f.FieldType))
            .ToList();

        Assert.NotEmpty(declared);
        var wrong = declared
            .Where(f => !named.TryGetValue(f.Name, out var element) || !IsOfType(element, f.FieldType))
            .Select(f => $"{f.Name} ({f.FieldType.Name})");
        Assert.Empty(wrong);
    }

    // An element in the presentation namespace is the WinUI type of its name; "using:N" names namespace N.
    private static bool IsOfType(XName element, Type type) =>
        element.NamespaceName == Presentation
            ? type.Namespace!.StartsWith("Microsoft.UI.Xaml") && type.Name == element.LocalName
            : element.NamespaceName == "using:" + type.Namespace && type.Name == element.LocalName;
}
