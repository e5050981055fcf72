/*
 * Helpers: the SHA-1 digest of the machine id, and the body of a successful HTTP response.
 */
using System.Security.Cryptography;
using System.Text;

namespace Unity.Licensing.Infrastructure;

public static class CommonUtils
{
    public static byte[] ComputeSHA1Hash(string value)
    {
        return SHA1.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    public static async Task<string> ReadSuccessContentAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
        }
        return body;
    }
}
