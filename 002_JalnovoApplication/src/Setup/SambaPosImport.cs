namespace Jalnovo.Application.Setup;

/// <summary>
/// Connection details for a SambaPOS-For-Windows database.
/// </summary>
public sealed record SambaPosConnection(
    string Server,
    string Database,
    bool WindowsLogin,
    string User,
    string Password);

// === Preview ================================================================

/// <summary>A SambaPOS menu item.</summary>
public sealed record SambaMenuItem(int Id, string Name, string GroupCode);

/// <summary>One portion size (SambaPOS calls it <c>MenuItemPortion</c>).</summary>
public sealed record SambaPortion(int Id, int MenuItemId, string Name);
