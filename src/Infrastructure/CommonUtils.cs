/*
 * Small helpers shared by several areas: the SHA-1 digest behind the machine id, and turning an
 * HTTP response into its body or an exception that carries the server's status and message.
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
