/*
 * Turns a .NET object into an outgoing HttpRequestMessage, and reads the caller's IP address from
 * an incoming HttpContext. CreateHttpRequestMessage is the entry point. It copies headers via
 * AddHeaders, then either writes the object as a multipart or JSON body, or flattens its public
 * properties into a query string through CreateUrlRequest, and sets method and URI last. The
 * property walks rely on ValidateHelper's type tests to tell framework values, generic collections
 * and custom objects apart. AddBearer is applied separately to a built message.
 */
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;

namespace ZALTEREL.Internal.Common.Helpers.ProxyAdvancedExtensionHelpers
{
    public static class ProxyAdvancedExtensionHelper
    {
        public static async Task<string> GetIpAddress(HttpContext context)
        {
            string ipAddress;

            try
            {
                // Only the first X-Forwarded-For value is read. If it holds a comma-separated
                // chain of addresses, the whole chain is returned as long as it is 45 characters
                // or fewer.
                ipAddress = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();

                // An empty, "unknown" (in any case) or over-long value falls back to the socket's
                // remote address, which may itself be null.
                if (string.IsNullOrEmpty(ipAddress) || ipAddress.ToLower() == "unknown" || ipAddress.Length > 45)
                    ipAddress = context.Connection.RemoteIpAddress?.ToString();
            }
            catch (Exception ex)
            {
                // Failures yield a string starting with "Invalid IP:" instead of throwing.
                ipAddress = "Invalid IP:" + ex.Message;
            }

            return await Task.FromResult(ipAddress);
        }

        public static async Task<string> CreateUrlRequest(string url, object data)
        {
            var propertyInfos = data.GetType().GetProperties();
            var query = new StringBuilder();
            foreach (var propertyInfo in propertyInfos)
            {
                var value = propertyInfo.GetValue(data, null);
                // Skips null, DBNull and values whose ToString() is empty; a whitespace string is
                // kept because the object overload does not trim.
                if (value.IsNullOrEmpty()) continue;

                // A collection of framework-typed items repeats the property name once per item,
                // and empty items are skipped.
                if (propertyInfo.PropertyType.IsEnumerableSystemType())
                {
                    var collectionItemType = propertyInfo.PropertyType.GetGenericArguments()[0];
                    var list = typeof(List<>);
                    if (collectionItemType == null)
                    {
                        continue;
                    }
                    var listGenericTypeArgs = new Type[] { collectionItemType };
                    var constructedList = list.MakeGenericType(listGenericTypeArgs);
                    var tempList = (System.Collections.IList)Activator.CreateInstance(constructedList);
                    System.Collections.IEnumerator enumerator = null;
                    // The enumerator comes from the property's current value, and a value that is
                    // not enumerable is skipped.
                    if (propertyInfo.GetValue(data, null) is System.Collections.IEnumerable)
                        enumerator = (propertyInfo.GetValue(data, null) as System.Collections.IEnumerable)?.GetEnumerator();
                    if (enumerator is null || tempList.IsNullOrEmpty()) continue;

                    while (enumerator.MoveNext())
                    {
                        if (enumerator.Current.IsNullOrEmpty()) continue;

                        // The object overload sees the StringBuilder's text, so the first
                        // parameter written gets "?" and every later one gets "&".
                        query.Append(query.IsNullOrEmpty() ? "?" : "&");
                        query.AppendFormat("{0}={1}", propertyInfo.Name, Uri.EscapeDataString(enumerator.Current.ToString()));
                    }
                }
                else if (!propertyInfo.PropertyType.IsCustomObjectType())
                {
                    // Numbers, strings, bools, Guids and other framework values become one escaped
                    // key=value pair, while custom objects are left out of the query.
                    query.Append(query.IsNullOrEmpty() ? "?" : "&");
                    // Only properties declared exactly as DateTime get this format, which has no
                    // time zone; a DateTime? has the type name Nullable`1 and goes through
                    // ToString().
                    if (propertyInfo.PropertyType.Name == "DateTime")
                    {
                        query.AppendFormat("{0}={1}", propertyInfo.Name, Uri.EscapeDataString(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss")));
                    }
                    else
                        query.AppendFormat("{0}={1}", propertyInfo.Name, Uri.EscapeDataString(value.ToString()));
                }
            }

            url += query.ToString();

            return await Task.FromResult(url);
        }

        public static async Task<HttpRequestMessage> AddBearer(this HttpRequestMessage httpRequestMessage, string token)
        {
            // A null or whitespace-only token leaves the message without an Authorization header,
            // because the string overload trims.
            if (!token.IsNullOrEmpty()) httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            return await Task.FromResult(httpRequestMessage);
        }

        public static async Task<HttpRequestMessage> AddHeaders(HttpRequestMessage httpRequestMessage, HeaderDictionary headers)
        {
            if (!headers.IsNullOrEmpty())
            {
                foreach (var header in headers)
                {
                    // TryAddWithoutValidation skips format checks on values. Content headers such
                    // as Content-Type are refused by request headers, so they are not copied.
                    if (!httpRequestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                        httpRequestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }

            return await Task.FromResult(httpRequestMessage);
        }

        public static async Task<HttpRequestMessage> CreateHttpRequestMessage(this HttpMethod method, string url, object data, string contentType, HeaderDictionary headers = null)
        {
            var requestMessage = new HttpRequestMessage();
            requestMessage = await ProxyAdvancedExtensionHelper.AddHeaders(requestMessage, headers);

            // POST always reaches the body step, and PUT only when data is given; without data
            // only a JSON POST gets a body. Other methods such as PATCH get neither a body nor a
            // query from data.
            if (method == HttpMethod.Post || (method == HttpMethod.Put && data != null))
            {
                // The content type is compared as an exact string, so "application/json;
                // charset=utf-8" falls through to the query-string branch.
                if (contentType == "multipart/form-data" && data != null)
                {
                    var multipartContent = new MultipartFormDataContent();
                    var propertyInfos = data.GetType().GetProperties();
                    foreach (var propertyInfo in propertyInfos)
                    {
                        var value = propertyInfo.GetValue(data, null);
                        if (value != null)
                        {
                            if (propertyInfo.PropertyType.IsEnumerableType())
                            {
                                if (propertyInfo.PropertyType == typeof(List<IFormFile>))
                                {
                                    foreach (var file in (List<IFormFile>)value)
                                    {
                                        // Each file is copied into memory and turned into a byte
                                        // array before the stream is disposed at the end of the
                                        // iteration, so the part no longer depends on the upload
                                        // stream.
                                        using var memoryStream = new MemoryStream();
                                        await file.CopyToAsync(memoryStream);
                                        var fileContent = new ByteArrayContent(memoryStream.ToArray());
                                        multipartContent.Add(fileContent, propertyInfo.Name, file.FileName);
                                    }
                                }
                                else if (propertyInfo.PropertyType.IsEnumerableSystemType())
                                {
                                    foreach (var item in (System.Collections.IEnumerable)value)
                                    {
                                        // Each item becomes its own part under the same property
                                        // name, so a list [1, 2] sends two fields with that name.
                                        multipartContent.Add(new StringContent(item.ToString()), propertyInfo.Name);
                                    }
                                }
                                else
                                {
                                    foreach (var item in (System.Collections.IEnumerable)value)
                                    {
                                        // Items of a custom-object collection are sent as one JSON
                                        // document per part.
                                        multipartContent.Add(new StringContent(JsonConvert.SerializeObject(item)), propertyInfo.Name);
                                    }
                                }
                            }
                            else
                            {
                                if (propertyInfo.PropertyType == typeof(IFormFile))
                                {
                                    var file = value as IFormFile;
                                    // The part wraps the upload's stream directly and reads it
                                    // only when the request is sent, so the IFormFile must stay
                                    // readable until then.
                                    var fileContent = new StreamContent(file.OpenReadStream());
                                    multipartContent.Add(fileContent, propertyInfo.Name, file.FileName);
                                }
                                else if (propertyInfo.PropertyType.IsCustomObjectType())
                                {
                                    multipartContent.Add(new StringContent(JsonConvert.SerializeObject(value)), propertyInfo.Name);
                                }
                                else
                                {
                                    multipartContent.Add(new StringContent(value.ToString()), propertyInfo.Name);
                                }
                            }
                        }
                    }

                    requestMessage.Content = multipartContent;
                }
                else if (contentType == "application/json")
                {
                    requestMessage.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                    // This replaces the header that StringContent set, leaving "application/json"
                    // without a charset parameter.
                    requestMessage.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/json");
                }
                else if (data != null)
                    url = await ProxyAdvancedExtensionHelper.CreateUrlRequest(url, data);
            }

            // GET and DELETE never get a body; their data becomes the query string instead.
            if ((method == HttpMethod.Get || method == HttpMethod.Delete) && data != null)
            {
                url = await ProxyAdvancedExtensionHelper.CreateUrlRequest(url, data);
            }

            requestMessage.Method = method;
            // Method and URI are set last so that the URI includes any query built above. new Uri
            // needs an absolute URL and throws UriFormatException otherwise.
            requestMessage.RequestUri = new Uri(url);

            return await Task.FromResult(requestMessage);
        }
    }
}
