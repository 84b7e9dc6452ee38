/*
 * The creation shape for an attachment log, with no extra fields.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class AttachmentLogCreateDto : AttachmentLogDto
{
}
