namespace Jalnovo.Domain.Menu;

/// <summary>Set but not sufficient: Menu.ManagePrices + TrainingMode source guard (§40).</summary>
public static class PriceChangeSources
{
    /// <summary>
    /// These values are stored as text, so renaming one orphans older rows.
    /// </summary>
    public const string Admin = "admin";
    public const string Import = "import";
    public const string Ticket = "ticket";
}

public enum PriceChangeKind { Menu, Ticket }
