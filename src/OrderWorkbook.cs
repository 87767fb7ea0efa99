namespace Website;

/// <summary>One writer at a time for the orders workbook, which each save reads and writes whole.</summary>
public static class OrderWorkbook
{
    private static readonly SemaphoreSlim writer = new(1, 1);

    public static async Task<IDisposable> LockAsync()
    {
        await writer.WaitAsync();
        return new Release();
    }

    private sealed class Release : IDisposable
    {
        public void Dispose() => writer.Release();
    }
}
