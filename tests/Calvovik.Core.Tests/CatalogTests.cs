using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calvovik.Core.Tests;

/// <summary>Every key the code names has its text in both catalog files.</summary>
public class CatalogTests
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Calvovik.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    /// <summary>The key literals in the first argument of each call to Text.Of, L.T or Loc.Instance.T, and in the page.</summary>
    static IEnumerable<string> KeysInCode()
    {
        foreach (var file in new[] { "Calvovik.Core", "Calvovik.Client" }
            .SelectMany(p => Directory.EnumerateFiles(Path.Combine(Root, p), "*.cs")))
        {
            var code = File.ReadAllText(file);
            foreach (Match call in Regex.Matches(code, @"(?<![\w.])(Text\.Of|L\.T|Loc\.Instance\.T)\("))
            {
                int depth = 0, i = call.Index + call.Length;
                for (var quoted = false; i < code.Length && (quoted || depth > 0 || code[i] is not (',' or ')')); i++)
                    if (code[i] == '"') quoted = !quoted;
                    else if (!quoted) depth += code[i] == '(' ? 1 : code[i] == ')' ? -1 : 0;
                foreach (Match key in Regex.Matches(code[(call.Index + call.Length)..i], "\"([a-z]+\\.[^\"{]*[^.\"{])\""))
                    yield return key.Groups[1].Value;
            }
        }
        var api = File.ReadAllText(Path.Combine(Root, "Calvovik.Core", "ApiException.cs"));
        foreach (Match code in Regex.Matches(Regex.Match(api, @"KnownCodes =[^;]*;").Value, "\"([^\"]+)\""))
            yield return "core.api." + code.Groups[1].Value;
        // The page's own labels: each whole key literal in its HTML and script.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(Root, "Calvovik.Client", "web")))
            foreach (Match key in Regex.Matches(File.ReadAllText(file), "\"(client\\.[\\w.]*\\w)\""))
                yield return key.Groups[1].Value;
    }

    [Theory]
    [InlineData("en")]
    [InlineData("cs")]
    public void EveryKeyInCodeHasText(string language)
    {
        var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(Root, "Calvovik.Client", "catalog", language + ".json")))!;
        var keys = KeysInCode().Distinct().ToList();
        Assert.Contains("client.log.launchingJoin", keys);
        Assert.Contains("core.api.wrong code", keys);
        Assert.Contains("client.ui.restore", keys);
        Assert.Equal([], keys.Where(k => string.IsNullOrWhiteSpace(catalog.GetValueOrDefault(k))));
    }
}

public class LocTests
{
    [Fact]
    public void RendersNamedArgumentsAndNestedTexts_InTheChosenLanguage()
    {
        var loc = Calvovik.Client.Loc.Instance;
        var changes = new List<string?>();
        loc.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        loc.Set("en");
        var version = loc.Version;
        loc.Set("xx");
        Assert.Equal(version, loc.Version);

        var wrong = Text.Of("client.numbers.wrongCode", ("count", 2), ("left", Calvovik.Client.Numbers.Word("client.numbers.left", 3)));
        Assert.Equal("Wrong code (2); 3 tries left.", loc.T(wrong));
        Assert.Equal("Automatic ({name})", loc.T("client.servers.autoPicked"));
        Assert.Equal("no.such.key", loc.T("no.such.key"));

        loc.Set("cs");
        Assert.Equal(version + 1, loc.Version);
        Assert.Contains("Version", changes);
        Assert.Equal("cs", loc.Current.Code);
        Assert.Equal(["cs", "en"], loc.Languages.Select(l => l.Code));
        Assert.Equal("zbývá 1 pokus", loc.T(Calvovik.Client.Numbers.Word("client.numbers.left", 1)));
        Assert.Equal("zbývají 4 pokusy", loc.T(Calvovik.Client.Numbers.Word("client.numbers.left", 4)));
        Assert.Equal("zbývá 5 pokusů", loc.T(Calvovik.Client.Numbers.Word("client.numbers.left", 5)));
        var texts = loc.Texts("client.");
        Assert.Equal("Přihlásit", texts["client.ui.signIn"]);
        Assert.DoesNotContain("language", texts.Keys);
    }
}
