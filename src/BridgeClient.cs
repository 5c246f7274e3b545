/*
 * Runs the peer engine as a child process and exchanges one JSON object per line over its standard
 * input and output. CallAsync writes {id, method, params} and waits for the reply carrying the
 * same id. ReadAsync reads in the background, completes waiting calls and raises EventReceived for
 * lines with an "event" member. When output ends, every waiting call fails with the ending text
 * and a "disconnected" event is raised. StartAsync must run before CallAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PeerChat;

public sealed class BridgeClient : IDisposable
{
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pending = new();
    private readonly SemaphoreSlim writing = new(1, 1);
    private Process? process;
    private long nextId;
    private string ending = "The peer engine stopped.";

    public event Action<string, JsonElement>? EventReceived;

    public async Task<JsonElement> StartAsync(string root, string[] arguments)
    {
        var folder = AppContext.BaseDirectory;
        // A native engine executable next to the app is preferred; otherwise the engine's dll is
        // run through dotnet.
        var host = Path.Combine(folder, OperatingSystem.IsWindows() ? "PeerChat.Engine.exe" : "PeerChat.Engine");
        var start = new ProcessStartInfo(File.Exists(host) ? host : "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
        };
        if (!File.Exists(host)) start.ArgumentList.Add(Path.Combine(folder, "PeerChat.Engine.dll"));
        // The root folder is always the first engine argument, followed by the app's own
        // arguments.
        start.ArgumentList.Add(root);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        process = Process.Start(start) ?? throw new IOException("The peer engine could not start.");
        _ = Task.Run(ReadAsync);
        // The first call fetches the engine's initial state.
        return await CallAsync("state");
    }

    public async Task<JsonElement> CallAsync(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref nextId);
        // Continuations run asynchronously so the reader loop is not held up by callers inside
        // TrySetResult.
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a reply that arrives quickly still finds its entry.
        pending[id] = answer;
        // The semaphore lets one request line be written at a time, so lines never interleave.
        await writing.WaitAsync();
        try
        {
            if (process is null || process.HasExited) throw new InvalidOperationException();
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { id, method, @params = parameters }));
            await process.StandardInput.FlushAsync();
        }
        catch (Exception)
        {
            // Any write failure, including a missing or exited process, fails the call with the
            // current ending text.
            pending.TryRemove(id, out _);
            throw new IOException(ending);
        }
        finally { writing.Release(); }
        return await answer.Task;
    }

    /// <summary>
    /// String results are unwrapped; any other value comes back as raw JSON text.
    /// </summary>
    public string Result(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();

    private async Task ReadAsync()
    {
        try
        {
            while (await process!.StandardOutput.ReadLineAsync() is { } line)
            {
                JsonElement item;
                // Lines that are not JSON are skipped; Clone keeps the element usable apart from
                // its parsed document.
                try { item = JsonDocument.Parse(line).RootElement.Clone(); }
                catch (JsonException) { continue; }
                if (item.TryGetProperty("event", out var name))
                {
                    var data = item.TryGetProperty("data", out var value) ? value : default;
                    // A "fatal" event's message replaces the ending text used for later failures.
                    if (name.GetString() == "fatal" && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("message", out var message)) ending = message.GetString() ?? ending;
                    Raise(name.GetString() ?? "", data);
                }
                else if (item.TryGetProperty("id", out var id) && id.TryGetInt64(out var number) && pending.TryRemove(number, out var answer))
                {
                    if (item.TryGetProperty("error", out var error)) answer.TrySetException(new IOException(error.GetString()));
                    else answer.TrySetResult(item.TryGetProperty("result", out var result) ? result : default);
                }
            }
        }
        catch (Exception) { }
        // Reached when output ends or reading throws; calls still waiting fail, so no caller waits
        // forever.
        foreach (var id in pending.Keys) if (pending.TryRemove(id, out var answer)) answer.TrySetException(new IOException(ending));
        Raise("disconnected", JsonSerializer.SerializeToElement(new { message = ending }));
    }

    private void Raise(string name, JsonElement data)
    {
        // Exceptions from handlers are swallowed so the reader loop keeps running.
        try { EventReceived?.Invoke(name, data); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        if (process is null) return;
        try
        {
            // Closing standard input lets the engine stop by itself; after 3 seconds the process
            // and its children are killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(3000)) process.Kill(true);
        }
        catch (Exception) { }
    }
}
