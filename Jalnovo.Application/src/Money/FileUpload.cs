/*
 * Bundles an uploaded file's name, content type, declared length and content stream into one
 * record.
 */
namespace Jalnovo.Application.Money;

public sealed record FileUpload(
    string FileName,
    string ContentType,
    long Length,
    Stream Content);
