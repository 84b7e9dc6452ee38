/*
 * A standard response that also carries a typed data payload.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class DataResponseDto<T> : ResponseDto
{
    public DataResponseDto() : base()
    {

    }

    public T? Data { get; set; }
}
