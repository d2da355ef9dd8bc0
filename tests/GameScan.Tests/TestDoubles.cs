using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GameScan.App.Updates;
using GameScan.Core.Auth;
using GameScan.Core.Detection;

namespace GameScan.Tests;

/// <summary>Stands for AlviLia: answers each request with the test's own function, and keeps what was asked.</summary>
internal sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(string Path, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
        {
            Requests.Add((request.RequestUri!.AbsolutePath, body));
        }

        return answer(request, body);
    }
}

internal static class Loopback
{
    /// <summary>A port on this machine that nothing listens on.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>Keeps the session in memory, where DPAPI would keep it on disk.</summary>
internal sealed class MemorySessionStore : ISessionStore
{
    public StoredSession? Saved { get; set; }

    public StoredSession? Load() => Saved;

    public void Save(StoredSession session) => Saved = session;

    public void Clear() => Saved = null;
}

/// <summary>A registry with only the keys a test gives it.</summary>
internal sealed class FakeRegistry : IRegistryReader
{
    public Dictionary<(string Key, string Value), string> Strings { get; } = [];

    public Dictionary<string, List<RegistryEntry>> SubKeys { get; } = [];

    public string? ReadString(RegistryRoot root, RegistryBitness bitness, string keyPath, string valueName) =>
        Strings.GetValueOrDefault((keyPath, valueName));

    public IReadOnlyList<RegistryEntry> ReadSubKeys(RegistryRoot root, RegistryBitness bitness, string keyPath) =>
        SubKeys.GetValueOrDefault(keyPath) ?? [];

    public static RegistryEntry Entry(string key, params (string Name, string Value)[] values) =>
        new(key, values.ToDictionary(value => value.Name, value => value.Value, StringComparer.OrdinalIgnoreCase));
}

/// <summary>The Windows package catalog, as a list, or one that can't be read.</summary>
internal sealed class FakeCatalog(params InstalledPackage[] packages) : IPackageCatalog
{
    public Exception? Failure { get; init; }

    public IReadOnlyList<InstalledPackage> ListPackages(CancellationToken cancellationToken) =>
        Failure is null ? packages : throw Failure;
}

/// <summary>A folder of its own under the temp folder, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("gamescan-").FullName;

    /// <summary>Writes a file under the folder, making its folders, and gives its full path.</summary>
    public string Write(string relativePath, string text)
    {
        var full = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>An installed copy whose feed offers what the test says.</summary>
internal sealed class FakeUpdater : IAppUpdater
{
    public bool IsInstalled => true;

    public AvailableUpdate? Offer { get; init; }

    public bool Fails { get; init; }

    public AvailableUpdate? Downloaded { get; private set; }

    public AvailableUpdate? RestartedInto { get; private set; }

    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken) =>
        Fails ? throw new HttpRequestException("offline") : Task.FromResult(Offer);

    public Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken)
    {
        Downloaded = update;
        return Task.CompletedTask;
    }

    public void RestartInto(AvailableUpdate update) => RestartedInto = update;
}

/// <summary>
/// Runs a test's body on one thread that takes posted work in order, as WPF's dispatcher does, so
/// progress reports arrive before the code that awaited the scan goes on.
/// </summary>
internal static class UiThread
{
    public static void Run(Func<Task> body)
    {
        var previous = SynchronizationContext.Current;
        using var context = new QueueContext();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var task = body();
            task.ContinueWith(_ => context.Complete(), TaskScheduler.Default);
            context.RunUntilComplete();
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private sealed class QueueContext : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

        public override void Post(SendOrPostCallback d, object? state)
        {
            try
            {
                _queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                // Work posted after the body ended (a profile load left running) is dropped.
            }
        }

        public void Complete() => _queue.CompleteAdding();

        public void RunUntilComplete()
        {
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }

        public void Dispose() => _queue.Dispose();
    }
}
