using System.Text.RegularExpressions;
using System.Xml.Linq;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

public class StringsTests
{
    // Loc.Get(...) and LocalizationService.Instance.Get(...) with every literal in the argument
    // (so both keys of "cond ? "A" : "B""), and the first argument of GetOr(key, fallback).
    private static readonly Regex KeyCall =
        new(@"(?:Loc|LocalizationService\.Instance)\.(?:Get\(([^()]*)\)|GetOr\(([^,()]*),)");

    // Keys kept in a table and looked up by index: string[] suggestionKeys = new[] { ... },
    // string[] ChatHintKeys = { ... } or [ ... ].
    private static readonly Regex KeyTable = new(@"string\[\]\s+\w*Keys\s*=\s*(?:(?:new[^{;]*)?\{([^}]*)\}|\[([^\]]*)\])");

    // A whole literal; a piece joined with + (pluralKey + "Singular") is not a key by itself.
    private static readonly Regex Literal = new(@"(?<!\+\s*)""(\w+)""(?!\s*\+)");

    private static string Src()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "QuataLix.slnx")))
            root = root.Parent!;
        return Path.Combine(root.FullName, "src");
    }

    private static readonly Regex Placeholder = new(@"\{\d+[^}]*\}");

    private static List<(string Key, string Placeholders)> Strings(string file) =>
        XDocument.Load(file).Root!.Elements("data")
            .Select(d => ((string)d.Attribute("name")!, string.Join(" ", Placeholder.Matches(d.Element("value")!.Value).Select(m => m.Value).Order())))
            .ToList();

    [Fact]
    public void Every_display_language_has_the_English_keys_each_with_the_same_placeholders()
    {
        var strings = Path.Combine(Src(), "Strings");
        var english = Strings(Path.Combine(strings, "en-US", "Resources.resw"));

        foreach (var language in LocalizationService.SupportedLanguages.Where(l => l.BCP47Tag != "en-US"))
            Assert.Equal(english, Strings(Path.Combine(strings, language.BCP47Tag, "Resources.resw")));
    }

    [Fact]
    public void Every_key_the_code_asks_for_by_name_has_an_English_string()
    {
        var src = Src();

        // An empty value counts as missing, as it does for LocalizationService.
        var strings = XDocument.Load(Path.Combine(src, "Strings", "en-US", "Resources.resw")).Root!
            .Elements("data")
            .Where(d => !string.IsNullOrEmpty(d.Element("value")?.Value))
            .Select(d => (string)d.Attribute("name")!)
            .ToHashSet();

        var asked = new SortedSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            var code = File.ReadAllText(file);
            var arguments = KeyCall.Matches(code).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .Concat(KeyTable.Matches(code).Select(m => m.Groups[1].Value + m.Groups[2].Value));
            foreach (var argument in arguments)
                foreach (Match key in Literal.Matches(argument))
                    asked.Add(key.Groups[1].Value);
        }

        Assert.NotEmpty(asked);
        Assert.Empty(asked.Where(k => !strings.Contains(k)));
    }
}
