namespace Jalnovo.Application.Stock;

/// <summary>The reasons stock may be written off for. Other asks for a note.</summary>
public static class WasteReasons
{
    public static readonly IReadOnlyList<string> All = ["Broken", "Spilt", "Expired", "Spoilt", "Other"];
}
