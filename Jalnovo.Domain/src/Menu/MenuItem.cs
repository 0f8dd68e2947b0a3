using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Menu;

public class MenuItem : VersionedEntity
{
    /// <summary>
    /// Length limits for Name; ShortName has its own, tighter cap.
    /// </summary>
    public const int MinNameLength = 2;
    public const int MaxNameLength = 60;
    /// <summary>Short enough for a till page button to put on one line of text.</summary>
    public const int MaxShortNameLength = 18;

    public string? ExternalRef { get; set; }
    public Guid CategoryId { get; set; }
    public Category Category { get; set; } = null!;
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>Null means "use the business-wide default".</summary>
    public decimal? VatRate { get; set; }
    public bool VatExempt { get; set; }
    /// <summary>The item code in an external ERP system. Null when not linked.</summary>
    public string? ErpItemCode { get; set; }
    /// <summary>The photo shown on the till.</summary>
    public Guid? ImageFileId { get; set; }
    /// <summary>
    /// One price per price list; a product may be missing from some lists.
    /// </summary>
    public List<MenuItemPrice> Prices { get; set; } = [];

    /// <summary>The short name a product gets when none is typed: trimmed, capped, a stray space off the end.</summary>
    public static string DefaultShortName(string name)
    {
        // Trimming first stops leading spaces from using up the 18-character cap.
        var clean = name.Trim();
        var shortened = clean.Length <= MaxShortNameLength ? clean : clean[..MaxShortNameLength];
        // Cutting at 18 can leave a trailing space mid-name, e.g. "Tusker Lager Malt Drink"
        // becomes "Tusker Lager Malt".
        return shortened.TrimEnd();
    }

    /// <summary>The rate this product is sold at. VAT exempt stock never carries a rate.</summary>
    public decimal EffectiveVatRate(decimal businessDefault) =>
        VatExempt ? 0m : VatRate ?? businessDefault;
}

public class MenuItemPrice : Entity
{
    public Guid MenuItemId { get; set; }
    public Guid PriceListId { get; set; }
    public PriceList PriceList { get; set; } = null!;
    public decimal Price { get; set; }
}
