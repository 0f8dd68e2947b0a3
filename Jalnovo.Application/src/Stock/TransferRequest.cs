/*
 * Defines an immutable record holding a stock transfer's source and destination locations, its
 * line items and an optional printer.
 */
using System;
using Jalnovo.Licensing;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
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
    /// Record equality compares Lines by reference, not by its items; PrinterId may be null.
    /// </summary>
    public sealed record TransferRequest(
        Guid FromLocationId,
        Guid ToLocationId,
        List<TransferLineRequest> Lines,
        Guid? PrinterId);
}
