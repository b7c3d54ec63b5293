using System.Globalization;
using System.Text.Json;
using BrareDex.Core;

namespace BrareDex.Windows;

/// <summary>
/// The program's texts, from the English strings file that ships inside it. An unknown key shows
/// as itself, so a missing text is visible rather than blank.
/// </summary>
public sealed class Texts
{
    private readonly Dictionary<string, string> texts;

    public Texts()
    {
        using var stream = typeof(Texts).Assembly.GetManifestResourceStream("BrareDex.Texts.en.json")
            ?? throw new InvalidOperationException("The strings file is not in the program.");
        texts = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }

    /// <summary>The language of the texts; manifest labels are picked by it.</summary>
    public string Language => "en";

    public string this[string key] => texts.TryGetValue(key, out var text) ? text : key;

    public string Format(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, this[key], args);
}

/// <summary>What the person is told about a failure.</summary>
public static class Loc
{
    /// <summary>An installer failure by its kind (and what it concerns); any other by its message.</summary>
    public static string Describe(Exception ex, Texts texts)
    {
        ArgumentNullException.ThrowIfNull(ex);
        ArgumentNullException.ThrowIfNull(texts);
        if (ex is not InstallerException ie)
        {
            return ex.Message;
        }
        var text = texts["Err_" + ie.Error];
        return ie.Subject is null ? text : $"{text} ({ie.Subject})";
    }
}
