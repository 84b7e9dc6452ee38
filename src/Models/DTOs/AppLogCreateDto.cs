/*
 * Extends a request log entry with the list of files attached to that request.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class AppLogCreateDto : AppLogDto
{
    public AppLogCreateDto()
    {
        // The list starts empty rather than null.
        AttachmentLogs = new List<AttachmentLogCreateDto>();
    }

    public List<AttachmentLogCreateDto> AttachmentLogs { get; set; }
}
