namespace Jalnovo.Application.Updates;


/// <summary>
/// The version numbers this product uses: a bare <c>major.minor.patch</c>, with an optional
/// leading <c>v</c>; anything after <c>-</c> or <c>+</c> is ignored and missing parts count as 0.
/// </summary>
public static class SemVer
{
    /// <summary>
    /// Returns null for null, blank or malformed text; "v1.2" gives 1.2.0 and "1.4.0-beta+7" gives
    /// 1.4.0.
    /// </summary>
    public static Version? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the leading v characters are removed, and everything from the first '-' or '+'
        // onward is dropped before splitting on dots.
        var parts = text.Trim().TrimStart('v').Split('-', '+')[0].Split('.');
        // Four or more parts, an empty part such as in "1..2", or any non-numeric part makes the
        // text invalid.
        if (parts.Length is < 1 or > 3 || parts.Any(p => !int.TryParse(p, out _))) return null;
        while (parts.Length < 3) parts = [.. parts, "0"];
        return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }

    /// <summary>
    /// Text that fails to parse compares as 0.0.0, so "junk" and "0" count as equal.
    /// </summary>
    public static int Compare(string a, string b) =>
        (Parse(a) ?? new Version(0, 0, 0)).CompareTo(Parse(b) ?? new Version(0, 0, 0));
}
