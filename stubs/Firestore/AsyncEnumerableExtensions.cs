// Parte do substituto de Google.Cloud.Firestore: o pacote original trazia System.Linq.Async, de onde vinha
// ForEachAsync (ausente do .NET 10). Fica em System.Linq, como lá.
namespace System.Linq;

public static class AsyncEnumerableExtensions
{
    public static async Task ForEachAsync<T>(this IAsyncEnumerable<T> source, Action<T> action)
    {
        await foreach (var item in source) action(item);
    }
}
