/*
 * Adds a chainable EF Core property-builder step that clears any maximum length configured for the
 * property.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Jalnovo.Infrastructure.Persistence;

internal static class PropertyBuilderExtensions
{
    public static PropertyBuilder<T> Unbounded<T>(this PropertyBuilder<T> builder)
    {
        // Passing null removes the length limit instead of setting it to zero.
        builder.Metadata.SetMaxLength(null);
        // Returning the same builder lets further configuration calls chain after this one.
        return builder;
    }
}
