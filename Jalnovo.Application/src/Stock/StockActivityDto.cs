/*
 * Defines an immutable record that carries one stock activity entry as plain data, with no
 * behavior of its own.
 */
using System;
using Jalnovo.Licensing;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace Jalnovo.Application.Stock
{
    /// <summary>
    /// As a positional record, equality compares all eleven values; Location, Value, ApprovedBy,
    /// Note and ApproveKey may be null.
    /// </summary>
    public sealed record StockActivityDto(
        Guid Id,
        string Kind,
        DateTimeOffset At,
        string Summary,
        string? Location,
        decimal? Value,
        string Status,
        string By,
        string? ApprovedBy,
        string? Note,
        string? ApproveKey);
}
