using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace DeviceUtility.App.Platform.Windows;

/// <summary>
/// The app's side of the helper mode: on its first request it starts this executable as the
/// elevated helper, serves it a named pipe, and then sends it one request at a time.
/// </summary>
internal sealed class ElevatedNetworkHelperSession : IAsyncDisposable
{
    private readonly Func<string, Task> _startHelper;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeServerStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private Task? _helperExit;

    public ElevatedNetworkHelperSession()
        : this(StartHelperProcess)
    {
    }

    /// <summary>Takes what starts the helper on the named pipe and completes when it exits.</summary>
    internal ElevatedNetworkHelperSession(Func<string, Task> startHelper)
    {
        _startHelper = startHelper;
    }

    public async Task<NetworkHelperResult> ExecuteAsync(NetworkHelperRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_pipe is null)
                await ConnectAsync(cancellationToken).ConfigureAwait(false);

            await _writer!.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), cancellationToken).ConfigureAwait(false);
            string line = await _reader!.ReadLineAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("The elevated network helper closed the connection.");
            return JsonSerializer.Deserialize<NetworkHelperResult>(line)!;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_pipe is null)
            return;

        try
        {
            await ExecuteAsync(new NetworkHelperRequest(NetworkHelperOperation.Shutdown), CancellationToken.None).ConfigureAwait(false);
            await _helperExit!.ConfigureAwait(false);
        }
        finally
        {
            await _pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        string pipeName = $"DeviceUtility.NetworkHelper.{Guid.NewGuid():N}";
        NamedPipeServerStream pipe = new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            Task connection = pipe.WaitForConnectionAsync(cancellationToken);
            Task helperExit = _startHelper(pipeName);
            // A helper that exits without joining (the UAC prompt declined, say) must not leave
            // the request waiting for ever.
            if (await Task.WhenAny(connection, helperExit).ConfigureAwait(false) != connection)
                throw new InvalidOperationException("The elevated network helper exited before it connected.");
            await connection.ConfigureAwait(false);
            _helperExit = helperExit;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        _pipe = pipe;
        _reader = new StreamReader(pipe);
        _writer = new StreamWriter(pipe) { AutoFlush = true };
    }

    /// <summary>Through the UAC prompt (runas), unless this process already runs privileged.</summary>
    private static Task StartHelperProcess(string pipeName)
    {
        ProcessStartInfo startInfo = new(Environment.ProcessPath!, $"{NetworkHelperCommand.Argument} {pipeName}");
        if (!Environment.IsPrivilegedProcess)
        {
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
        }

        Process process = Process.Start(startInfo)!;
        return process.WaitForExitAsync();
    }
}
