namespace Calvomex.ModManager.Services
{
    /// <summary>One language of the picker: culture code ("pl-PL"), native name and the app's short code ("pl").</summary>
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string displayName, string shortCode)
        {
            Code = code;
            DisplayName = displayName;
            ShortCode = shortCode;
        }

        public string Code { get; }
        public string DisplayName { get; }
        public string ShortCode { get; }
    }
}
