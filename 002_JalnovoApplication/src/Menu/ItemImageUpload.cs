using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>
/// This holds the picture's name, type and size alongside its stream. Nothing here reads the
/// stream.
/// </summary>
public sealed record ItemImageUpload(string FileName, string ContentType, long Length, Stream Content);
