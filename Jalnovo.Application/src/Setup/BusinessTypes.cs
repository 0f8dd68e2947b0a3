namespace Jalnovo.Application.Setup;

/// <summary>The three business types a new install can start from.</summary>
public static class BusinessTypes
{
    public const string Bar = "Bar";
    public const string Restaurant = "Restaurant";
    public const string BarAndRestaurant = "BarAndRestaurant";

    /// <summary>
    /// Listed in the order the wizard offers them; the values are stored as these exact strings.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Bar, Restaurant, BarAndRestaurant];
}
