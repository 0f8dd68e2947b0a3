using System.Text.Json;

namespace Jalnovo.Application.Money;

/// <summary>One expense category as the admin grid shows it.</summary>
public sealed record ExpenseCategoryDto(
    Guid Id, string Name, bool Active, bool InUse, long RowVersion);

/// <summary>Create (<c>RowVersion</c> null) or edit (concurrency token).</summary>
public sealed record SaveCategoryRequest(string Name, bool Active, long? RowVersion);

/// <summary>One attachment chip.</summary>
public sealed record AttachmentDto(Guid FileId, string FileName);
