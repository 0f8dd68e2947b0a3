using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu;

// ============================================================================
// POS-facing menu and price list DTOs.
// ============================================================================

// ---------------------------------------------------------------------------
// Price list management
// ---------------------------------------------------------------------------

/// <summary>
/// Request body for creating or updating a price list.
/// Unmapped JSON members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PriceListRequest(
    string Name,
    bool Active = true,
    long RowVersion = 0);

// ---------------------------------------------------------------------------
// POS menu DTOs
// ---------------------------------------------------------------------------

/// <summary>An option within an option group (e.g. Extra Cheese +£1.00).</summary>
public sealed record PosOptionDto(
    Guid Id,
    string Name,
    decimal PriceAddOn,
    bool IsDefault = false);

/// <summary>An option group within a menu item (e.g. Pizza Size).</summary>
public sealed record PosGroupDto(
    Guid Id,
    string Name,
    int MinSelect,
    int MaxSelect,
    IReadOnlyList<PosOptionDto> Options);

/// <summary>A menu item with its option groups.</summary>
public sealed record PosItemDto(
    Guid Id,
    string Name,
    string ShortName,
    decimal Price,
    decimal VatRate,
    IReadOnlyList<PosGroupDto> Groups,
    Guid? ImageFileId = null);

/// <summary>A menu category containing menu items.</summary>
public sealed record PosCategoryDto(
    Guid Id,
    string Name,
    IReadOnlyList<PosItemDto> Items,
    int? ItemsPerPage = null);

/// <summary>
/// Full POS menu response.
/// </summary>
public sealed record PosMenuDto(
    string MenuVersion,
    Guid PriceListId,
    string PriceListName,
    IReadOnlyList<PosCategoryDto> Categories);
