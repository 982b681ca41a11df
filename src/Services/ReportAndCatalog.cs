using System;
using System.Collections.Generic;
using System.Text.Json;

namespace QuataLix.Services;

/// <summary>Localized string; lookup falls back to the base language, then en, then the first value.</summary>
public class LocalizedString : Dictionary<string, string>
{
    /// <summary>
    /// Language keys match ignoring case, so "EN-us" finds "en-US".
    /// </summary>
    public LocalizedString() : base(StringComparer.OrdinalIgnoreCase) { }

    /// <summary>
    /// Order: exact tag, then the part before the first dash ("pt-BR" tries "pt"), then "en", then
    /// whatever value enumerates first; empty when the dictionary is empty.
    /// </summary>
    public string Resolve(string lang)
    {
        if (Count == 0) return string.Empty;
        if (!string.IsNullOrEmpty(lang))
        {
            if (TryGetValue(lang, out var v)) return v;
            var dash = lang.IndexOf('-');
            // A leading dash gives index 0, so no base-language lookup is tried.
            if (dash > 0 && TryGetValue(lang[..dash], out var b)) return b;
        }
        if (TryGetValue("en", out var e)) return e;
        // Returns on the first iteration; the loop only reads one arbitrary entry.
        foreach (var kv in this) return kv.Value;
        return string.Empty;
    }
}

/// <summary>Catalog display subset: { name: { en, ... } }.</summary>
public class VettedActionDisplay
{
    /// <summary>
    /// Left null when the catalog entry has no name, so callers check before calling Resolve.
    /// </summary>
    public LocalizedString Name { get; set; }
}

/// <summary>ActionCatalog record: version, actions, the local path of the detection script, and the symptom index.</summary>
public class ActionCatalog
{
    public string Version { get; set; } = string.Empty;
    public List<VettedAction> Actions { get; set; } = new();
    public Dictionary<string, List<string>> SymptomIndex { get; set; } = new();
    public string? DetectionScriptPath { get; set; }
}

/// <summary>Wire format for a bug report.</summary>
public class BugReportPayload
{
    public string Text { get; set; } = string.Empty;
    public BugReportEnvironment Environment { get; set; } = new();
    /// <summary>Optional failure trace attached to the report; null when none.</summary>
    public string? ErrorTrace { get; set; }
}
