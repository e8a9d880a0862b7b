/*
 * Name tests used by the overlay: which hover names count as mineable resources or deposits, and
 * how search text is normalized. NormalizeSearch decomposes text, drops combining marks,
 * whitespace, underscores and hyphens, and uppercases the rest, so "Copper_Déposit" becomes
 * "COPPERDEPOSIT". Contains is a case-insensitive substring test that is false for a null value.
 */
namespace ValheimAdminTool;

internal static class AdminEspNames
{
    /// <summary>
    /// Both the hover text and the prefab name are checked, so a deposit matches through either.
    /// </summary>
    internal static bool IsDeposit(string rawName, string prefabName) =>
        Contains(rawName, "deposit") || Contains(rawName, "mudpile")
        || Contains(prefabName, "deposit") || Contains(prefabName, "mudpile");

    /// <summary>
    /// Plain rock, by name or by its untranslated token, is excluded; anything else with a name
    /// counts.
    /// </summary>
    internal static bool IsMineResource(string rawName) =>
        !string.IsNullOrWhiteSpace(rawName)
        && !rawName.Equals("rock", System.StringComparison.OrdinalIgnoreCase)
        && !rawName.Equals("$piece_rock", System.StringComparison.OrdinalIgnoreCase);

    internal static string NormalizeSearch(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var output = new System.Text.StringBuilder(value.Length);
        var decomposed = value.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var character in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                is System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(character) || character == '_' || character == '-') continue;
            output.Append(char.ToUpperInvariant(character));
        }
        return output.ToString();
    }
    /// <summary>
    /// An empty query always matches, since IndexOf of an empty string returns 0.
    /// </summary>
    internal static bool Contains(string value, string query) =>
        value != null && value.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0;
}
