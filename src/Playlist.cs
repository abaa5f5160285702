namespace Alletia;

/// <summary>
/// Een afspeellijst met adres, inloggegevens en gids; een Xtream-lijst
/// als het type <c>xtream</c> is.
/// </summary>
internal record Playlist(string Name, string Type, string Url, string User, string Pass, string Epg)
{
    /// <summary>
    /// Only the exact lowercase type "xtream" counts; other spellings do not match.
    /// </summary>
    public bool Xtream => Type == "xtream";
}
