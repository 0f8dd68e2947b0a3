using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>
/// Writes stock movements and keeps on-hand balances alongside them.
/// A movement and its balance change move together or not at all — neither is ever
/// rebuilt from the other, so they cannot drift apart.
/// </summary>
public sealed class StockBook(IJalnovoDb db, IStockDatabase stockDb, TimeProvider clock)
{
    private readonly IJalnovoDb _db = db;
    private readonly IStockDatabase _stockDb = stockDb;
    private readonly TimeProvider _clock = clock;

    /// <summary>Records a movement and shifts the balance. The caller saves.</summary>
    public async Task<Moved> Move(
        Guid itemId, Guid locationId, decimal quantity, decimal unitCost,
        StockMovementKind kind, string referenceType, Guid? referenceId, Guid? userId,
        Guid? workPeriodId, CancellationToken ct, decimal? lineQuantity = null, DateTimeOffset? at = null)
    {
        var movement = new StockMovement
        {
            StockItemId = itemId,
            LocationId = locationId,
            Quantity = quantity,
            UnitCost = unitCost,
            Kind = kind,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            LineQuantity = lineQuantity,
            UserId = userId,
            WorkPeriodId = workPeriodId,
            At = at ?? _clock.GetUtcNow(),
        };
        // Training mode keeps its movements apart from real stock — nothing real is
        // touched.
        if (_db.TrainingMode) return new Moved(movement);

        // Added but not saved; the caller's save writes the movement and any new level row
        // together.
        _db.StockMovements.Add(movement);
        await AddToOnHand(itemId, locationId, quantity, ct);
        return new Moved(movement);
    }

    /// <summary>
    /// Adds to the balance atomically. Two till events that both sell the last
    /// bottle must not both see room to take it — the increment is a single
    /// UPDATE, so the database arbitrates rather than two reads racing.
    /// </summary>
    private async Task AddToOnHand(Guid itemId, Guid locationId, decimal quantity, CancellationToken ct)
    {
        // A row added earlier in this context but not saved yet is tracked but not
        // in the database — an UPDATE would match nothing and the movement would
        // cost stock. Reach for the tracked row rather than paying a round trip.
        var noted = _db.StockLevels.Local.FirstOrDefault(
            l => l.StockItemId == itemId && l.LocationId == locationId);
        // Only a row still in the Added state is bumped in memory; a saved row goes through the
        // single UPDATE below.
        if (noted is not null
            && _db is DbContext source
            && source.Entry(noted).State == EntityState.Added)
        {
            noted.OnHand += quantity;
            return;
        }

        // A tracked row that is already saved supplies its id, which saves a query to look it up.
        var id = noted is not null
            ? (Guid?)noted.Id
            : await _db.StockLevels
                .Where(l => l.StockItemId == itemId && l.LocationId == locationId)
                .Select(l => (Guid?)l.Id)
                .FirstOrDefaultAsync(ct);
        // With no row yet, the first movement becomes the opening balance, so a sale of 2 opens
        // the shelf at -2.
        if (id is null)
        {
            _db.StockLevels.Add(new StockLevel
            {
                StockItemId = itemId, LocationId = locationId, OnHand = quantity,
            });
            return;
        }
        // This UPDATE runs at once, ahead of the caller's save, so the balance can be written even
        // if the movement row later fails to save.
        await _db.StockLevels.Where(l => l.Id == id).ExecuteUpdateAsync(
            u => u.SetProperty(l => l.OnHand, l => l.OnHand + quantity), ct);
        // Keep any copy already loaded in this context in step.
        if (noted is not null) noted.OnHand += quantity;
    }

    /// <summary>
    /// Every item gets a row in every location that stocks anything — an item
    /// that has never moved is still on the shelf with nothing on it. Idempotent.
    /// </summary>
    public async Task EnsureLevels(CancellationToken ct)
    {
        // Loads every item, location and level id into memory, so the cost grows with items times
        // locations.
        // An item added in this context and not saved yet gets its rows too.
        var items = (await _db.StockItems.Select(i => i.Id).ToListAsync(ct)).Union(_db.StockItems.Local.Select(i => i.Id)).ToList();
        var locations = await _db.StockLocations.Select(l => l.Id).ToListAsync(ct);
        var have = (await _db.StockLevels.Select(l => new { l.StockItemId, l.LocationId }).ToListAsync(ct))
            .Select(l => (l.StockItemId, l.LocationId))
            .ToHashSet();
        foreach (var item in items)
        {
            foreach (var location in locations)
            {
                // Add returns false for a pair already present, so rerunning adds nothing and a
                // pair is never added twice.
                if (have.Add((item, location)))
                    _db.StockLevels.Add(new StockLevel { StockItemId = item, LocationId = location });
            }
        }
    }

    /// <summary>
    /// Sums across locations, with the rows added in this context and not saved yet (as
    /// <see cref="AddToOnHand"/> finds them); an item with no rows gives 0.
    /// </summary>
    public async Task<decimal> TotalOnHand(Guid itemId, CancellationToken ct) =>
        await _db.StockLevels.Where(l => l.StockItemId == itemId).SumAsync(l => l.OnHand, ct)
        + (_db is DbContext source
            ? source.ChangeTracker.Entries<StockLevel>().Where(e => e.State == EntityState.Added && e.Entity.StockItemId == itemId).Sum(e => e.Entity.OnHand)
            : 0m);

    /// <summary>
    /// Takes a row lock on each item for the rest of the transaction, so the
    /// cost read and the movements written after it cannot interleave with a
    /// concurrent event costing against the same item.
    /// </summary>
    public Task LockItems(IReadOnlyCollection<Guid> itemIds, CancellationToken ct) =>
        _stockDb.LockItems(itemIds, ct);

    /// <summary>
    /// The moving-average cost once a delivery lands. A delivery into a position
    /// that was already short of zero, or whose cost is unknown, costs what it
    /// cost — there is nothing sane to average it against. Otherwise the average
    /// is the value of what was there plus what arrived, over how much is now
    /// there.
    /// </summary>
    public static decimal AverageAfterDelivery(decimal onHand, decimal average, decimal delivered, decimal cost)
    {
        // A position at or below zero, or one that a delivery leaves at or below zero, takes the
        // delivery cost outright, so onHand -3 and a delivery of 10 at 2.50 gives 2.50.
        if (onHand <= 0 || onHand + delivered <= 0) return cost;
        // 10 at 2.00 plus 5 at 2.60 gives (20 + 13) / 15 = 2.20.
        return (onHand * average + delivered * cost) / (onHand + delivered);
    }

    /// <summary>
    /// The cost-of-sales adjustment for selling through a position already short of
    /// zero: what was already short, times how far the average moved.
    /// </summary>
    public static decimal CostOfSalesCorrection(decimal onHand, decimal oldAverage, decimal newAverage)
    {
        // A position at or above zero needs no correction.
        if (onHand >= 0) return 0m;
        // 4 short with the average moving from 2.00 to 2.50 gives 4 * 0.50 = 2.00 of extra cost.
        return -onHand * (newAverage - oldAverage);
    }

    /// <summary>
    /// The average once a sale is un-posted. Reversing what the position already
    /// "owed" has no effect, so reversing the negative-stock portion of a sale
    /// must leave the average exactly where it was.
    /// </summary>
    public static decimal AverageAfterReversal(decimal onHand, decimal average, decimal reversed, decimal cost)
    {
        // When the reversal empties the position or takes it below zero, the average stays put,
        // which also avoids dividing by zero.
        if (onHand - reversed <= 0) return average;
        // 15 at 2.20, reversing 5 at 2.60, gives (33 - 13) / 10 = 2.00.
        return (onHand * average - reversed * cost) / (onHand - reversed);
    }
}
