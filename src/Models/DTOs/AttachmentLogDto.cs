/*
 * The name, size, extension and content type of one attached file.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class AttachmentLogDto
{
    public string FileName { get; set; } = null!;
    public long FileSize { get; set; }
    public string Extension { get; set; } = null!;
    public string ContentType { get; set; } = null!;
}
