using System.IO.Enumeration;
using System.Text.RegularExpressions;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>Something the profile leaves alone on both sides.</summary>
public sealed class ExclusionRule
{
    public enum RuleKind
    {
        /// <summary>Files with this extension.</summary>
        FileExtension,
        /// <summary>Files with this name; * and ? are wildcards.</summary>
        FileName,
        /// <summary>Folders with this name, and all they hold; * and ? are wildcards.</summary>
        FolderName,
        /// <summary>Paths below the root matching this pattern; * stays within one folder, ** crosses them.</summary>
        PathPattern,
    }

    public ExclusionRule(RuleKind kind, string value)
    {
        Kind = kind;
        Value = value;
    }

    public bool IsEnabled { get; set; } = true;
    public RuleKind Kind { get; set; }
    public string Value { get; set; }
    public bool CaseSensitive { get; set; }

    public string DisplayDescription => RuleKindText.DisplayName(Kind) + ": " + Value;

    /// <summary>The system clutter no one means to copy, as fresh rules each call.</summary>
    public static List<ExclusionRule> Defaults() =>
    [
        new(RuleKind.FileName, "Thumbs.db"),
        new(RuleKind.FileName, "desktop.ini"),
        new(RuleKind.FileName, ".DS_Store"),
        new(RuleKind.FileName, "~$*"),
        new(RuleKind.FileExtension, "tmp"),
        new(RuleKind.FolderName, "$RECYCLE.BIN"),
        new(RuleKind.FolderName, "System Volume Information"),
    ];

    /// <summary>Whether this rule, while enabled, leaves <paramref name="path"/> out.</summary>
    public bool Excludes(RelativePath path, bool isFolder)
    {
        var value = Value.Trim();
        if (!IsEnabled || value.Length == 0)
            return false;
        var comparison = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return Kind switch
        {
            // "tmp", ".tmp" and "*.tmp" all name the same extension.
            RuleKind.FileExtension => !isFolder && path.Name.EndsWith("." + value.TrimStart('*').TrimStart('.'), comparison),
            RuleKind.FileName => !isFolder && FileSystemName.MatchesSimpleExpression(value, path.Name, !CaseSensitive),
            RuleKind.FolderName => isFolder && FileSystemName.MatchesSimpleExpression(value, path.Name, !CaseSensitive),
            _ => Pattern(value).IsMatch(path.Value),
        };
    }

    public ExclusionRule Clone() => (ExclusionRule)MemberwiseClone();

    private Regex Pattern(string value)
    {
        var pattern = Regex.Escape(value.Replace('\\', '/').Trim('/'))
            .Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]");
        return new Regex("^" + pattern + "$", CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
    }
}
