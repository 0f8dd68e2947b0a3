/*
 * Immutable records that carry the lists read from a SambaPOS source, with any problem messages,
 * plus the options and request that choose which parts get imported.
 */
using System.Collections.Generic;

namespace Jalnovo.Application.Setup;

public sealed record SambaPosData(
	IReadOnlyList<SambaMenuItem> Items,
	IReadOnlyList<SambaPortion> Portions,
	IReadOnlyList<SambaPrice> Prices,
	IReadOnlyList<SambaTagGroup> TagGroups,
	IReadOnlyList<SambaTag> Tags,
	IReadOnlyList<SambaTagMap> TagMaps,
	IReadOnlyList<SambaTable> Tables,
	IReadOnlyList<SambaUser> Users,
	IReadOnlyList<SambaScreenItem> ScreenItems,
	IReadOnlyList<string> Problems);

/// <summary>
/// By default menu, prices, modifiers, tables and users are all imported, while screen-menu
/// categories and first-price-only stay off and UserRoles is null.
/// </summary>
public sealed record SambaImportOptions(
	bool Menu = true,
	bool Prices = true,
	bool Modifiers = true,
	bool Tables = true,
	bool Users = true,
	bool CategoriesFromScreenMenu = false,
	IReadOnlyDictionary<string, string>? UserRoles = null,
	bool FirstPriceOnly = false);

public sealed record SambaImportRequest(SambaPosConnection Connection, SambaImportOptions Options);

public sealed record SambaPreviewItem(string Name, string Category, string Status, IReadOnlyList<string> Prices);
