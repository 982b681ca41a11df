namespace QuataLix.Services
{
    /// <summary>A selectable display language: its BCP 47 tag and its name in that language.</summary>
    public record LanguageInfo(string BCP47Tag, string NativeName);
}
