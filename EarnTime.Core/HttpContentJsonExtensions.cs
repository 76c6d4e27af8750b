/*
 * Reads an HTTP body as a string and deserializes it to T. Malformed JSON yields default, while
 * read errors and cancellation still propagate.
 */
namespace EarnTime.Core;

using System.Net.Http.Json;
using System.Text.Json;

internal static class HttpContentJsonExtensions
{
    internal static async Task<T?> ReadFromJsonSafeAsync<T>(
        this HttpContent content,
        CancellationToken cancellationToken)
    {
        try
        {
            var raw = await content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(raw);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
