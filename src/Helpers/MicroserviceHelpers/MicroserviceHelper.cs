/*
 * Calls another in-house service with a prepared HttpRequestMessage and turns its reply into a
 * result or an AppException. Before sending, it stamps the caller's SystemValueDto with an expiry,
 * the request's path and query, and its method. It then encrypts the DTO through TokenHelper and
 * attaches it as the system-token header. The message should already carry its final RequestUri
 * and Method, as CreateHttpRequestMessage produces, because the stamp reads both. Both SendAsync
 * overloads expect replies shaped as DataResponseDto.
 */
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.ProxyAdvancedExtensionHelpers;
using ZALTEREL.Internal.Common.Helpers.TokenHelpers;
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using ZALTEREL.Internal.Common.Models;
using ZALTEREL.Internal.Common.Models.DTOs;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Net;

namespace ZALTEREL.Internal.Common.Helpers.MicroserviceHelpers
{
    public static class MicroserviceHelper
    {
        public static async Task<string> CreateSystemToken(HttpRequestMessage httpRequestMessage, SystemValueDto systemValueDto, string encryptKey, string encryptIV, int systemTokenLifeTime)
        {
            systemValueDto.ExpireDate = DateTime.Now.AddMinutes(systemTokenLifeTime);
            systemValueDto.PathAndQuery = httpRequestMessage.RequestUri.PathAndQuery;
            systemValueDto.Method = httpRequestMessage.Method.ToString();
            return await TokenHelper.CreateSystemToken(encryptKey, encryptIV, systemValueDto);
        }

        public static async Task<HttpRequestMessage> AddSystemToken(HttpRequestMessage httpRequestMessage, SystemValueDto systemValueDto, string encryptKey, string encryptIV, int systemTokenLifeTime)
        {
            string systemToken = await MicroserviceHelper.CreateSystemToken(httpRequestMessage, systemValueDto, encryptKey, encryptIV, systemTokenLifeTime);
            // The header name is BaseConst.HeaderName.SystemToken as text.
            var headers = new HeaderDictionary() {
                new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(BaseConst.HeaderName.SystemToken.ToString(), systemToken),
            };

            return await ProxyAdvancedExtensionHelper.AddHeaders(httpRequestMessage, headers);
        }

        public static async Task<T> SendAsync<T>(this HttpRequestMessage httpRequestMessage, SystemValueDto systemValueDto, string encryptKey, string encryptIV, int systemTokenLifeTime, CookieContainer cookieContainer = null)
        {
            // An HttpRequestMessage can be sent only once, so build a new one for each call.
            httpRequestMessage = await MicroserviceHelper.AddSystemToken(httpRequestMessage, systemValueDto, encryptKey, encryptIV, systemTokenLifeTime);
            cookieContainer ??= new CookieContainer();
            // A new handler and client are created and disposed for each call. Cookies carry over
            // between calls only if the caller passes the same CookieContainer.
            using (var handler = new HttpClientHandler() { CookieContainer = cookieContainer })
            using (var client = new HttpClient(handler))
            {
                var response = await client.SendAsync(httpRequestMessage);
                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // The body of a success reply is read as DataResponseDto<T>, and only its Data
                    // is returned.
                    var dataResponse = JsonConvert.DeserializeObject<DataResponseDto<T>>(responseJson);
                    return dataResponse.Data;
                }
                else
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // An error body that deserializes to null, such as an empty body, still gives
                    // an AppException with the status code and null MessageCode and Data. A
                    // non-JSON body makes Newtonsoft throw instead.
                    var dataResponse = JsonConvert.DeserializeObject<DataResponseDto<T>>(responseJson);
                    throw new AppException(response.StatusCode, messageCode: dataResponse?.MessageCode, data: dataResponse == null ? null : dataResponse.Data);
                }
            }
        }

        public static async Task SendAsync(this HttpRequestMessage httpRequestMessage, SystemValueDto systemValueDto, string encryptKey, string encryptIV, int systemTokenLifeTime, CookieContainer cookieContainer = null)
        {
            httpRequestMessage = await MicroserviceHelper.AddSystemToken(httpRequestMessage, systemValueDto, encryptKey, encryptIV, systemTokenLifeTime);
            cookieContainer ??= new CookieContainer();
            using (var handler = new HttpClientHandler() { CookieContainer = cookieContainer })
            using (var client = new HttpClient(handler))
            {
                var response = await client.SendAsync(httpRequestMessage);
                // Same as the generic overload, except that the body of a success reply is never
                // read.
                if (!response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    var dataResponse = JsonConvert.DeserializeObject<DataResponseDto<object>>(responseJson);
                    throw new AppException(response.StatusCode, messageCode: dataResponse?.MessageCode, data: dataResponse?.Data);
                }
            }
        }
    }
}
