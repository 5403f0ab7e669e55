/*
 * Runs a separate radio worker process, checked against an expected SHA-256 before launch. Each
 * exchange writes one JSON request line to the worker's standard input and reads one reply line
 * from its standard output. The constructor opens the worker's vault with a 32-byte key and loads
 * its net pins. Control runs any command and then reloads the pins, while Seal and Open send a
 * voice frame's route and payload. One gate serializes exchanges, and any failed exchange makes
 * the worker unusable from then on.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenlaTec.Core;

// Starts the hash-verified private radio worker and exchanges line-delimited JSON commands with it.
public sealed class ParticipantMediaWorker : IParticipantMedia
{
    private const int MaxLineBytes = 1024 * 1024;
    private readonly Process _process;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole, never mutated, so HasPin can read it without the gate.
    /// </summary>
    private HashSet<Guid> _pins = [];
    private bool _failed, _disposed;

    public Guid OrganizationId { get; }
    public Guid ProfileId { get; }
    public JsonElement DeviceIdentity { get; }

    public ParticipantMediaWorker(string worker, ReadOnlySpan<byte> expectedSha256, string vaultDirectory,
                                  ReadOnlySpan<byte> key, Guid organization, Guid profile)
    {
        if (!Path.IsPathFullyQualified(worker) || !Path.IsPathFullyQualified(vaultDirectory) ||
            expectedSha256.Length != 32 || key.Length != 32 || organization == Guid.Empty || profile == Guid.Empty)
            throw new ArgumentException("The installed private radio worker could not be verified.");
        // The file is hashed before it is started, and the hash comparison runs in fixed time.
        using (var file = File.OpenRead(worker))
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(file), expectedSha256))
                throw new InvalidDataException("The private radio worker does not match the installed release.");
        OrganizationId = organization;
        ProfileId = profile;
        var info = new ProcessStartInfo(worker)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(worker)
        };
        _process = Process.Start(info) ?? throw new IOException("The private radio worker did not start.");
        // The key span is copied because an anonymous object cannot hold a span. The copy is
        // zeroed whether opening succeeds or not.
        var secret = key.ToArray();
        try
        {
            // The open-vault reply's value becomes DeviceIdentity. On any failure Dispose kills
            // the started process before the exception is rethrown.
            DeviceIdentity = Require(Call(new
            {
                mode = "open-vault",
                vaultDirectory,
                key = secret,
                organization,
                profile
            }));
            RefreshPins();
        }
        catch { Dispose(); throw; }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    public bool HasPin(Guid netId) => Volatile.Read(ref _pins).Contains(netId);

    internal Guid[] PinnedNetIds() => Volatile.Read(ref _pins).ToArray();

    public byte[]? Seal(VoiceFrame frame) =>
        Media(new
        {
            mode = "seal",
            route = Route(frame),
            value = frame.Opus
        });

    public byte[]? Open(VoiceFrame frame) =>
        Media(new
        {
            mode = "open-frame",
            route = Route(frame),
            value = frame.Opus
        });

    public JsonElement Control(object command)
    {
        // Holding the gate makes the command and the pin reload one step; Media calls arriving
        // meanwhile drop their frame.
        lock (_gate)
        {
            var result = Require(Call(command));
            RefreshPins();
            return result;
        }
    }

    private void RefreshPins()
    {
        var pins = JsonSerializer.Deserialize<Guid[]>(Require(Call(new { mode = "list-pins" })),
                                                      VoiceProtocol.Json) ??
                   throw new InvalidDataException("The private radio worker did not return its net pins.");
        Volatile.Write(ref _pins, new HashSet<Guid>(pins));
    }

    private byte[]? Media(object command)
    {
        // Never waits for the gate: if another exchange is running, the frame is dropped with
        // null.
        if (!Monitor.TryEnter(_gate)) return null;
        try
        {
            // A busy keyed radio must drop this frame, not stall every peer.
            var result = Call(command, timeoutMs: 100);
            // Only a string value is decoded from Base64; any other reply yields null.
            return result.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetBytesFromBase64()
                : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or FormatException or
                                                     InvalidOperationException or OperationCanceledException)
        {
            // Marks the worker failed, so every later Call throws and later Seal or Open calls
            // return null.
            _failed = true;
            return null;
        }
        finally { Monitor.Exit(_gate); }
    }

    private JsonElement Call(object command, int timeoutMs = 5000)
    {
        // After a failure or Dispose, no further request is written.
        if (_failed || _disposed || _process.HasExited)
            throw new IOException("Private radio is unavailable.");
        using var timeout = new CancellationTokenSource(timeoutMs);
        var request = VoiceProtocol.Encode(command);
        try
        {
            // Requests of 1 MiB or more are refused before anything is written.
            if (request.Length >= MaxLineBytes)
                throw new InvalidDataException("Private radio message too large.");
            return ExchangeAsync(request, timeout.Token).GetAwaiter().GetResult();
        }
        catch
        {
            // Any exception, a timeout included, disables the worker. This keeps a late reply to
            // an abandoned request from being read as the reply to the next one.
            _failed = true;
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(request); }
    }

    private async Task<JsonElement> ExchangeAsync(byte[] request, CancellationToken ct)
    {
        var input = _process.StandardInput.BaseStream;
        await input.WriteAsync(request, ct).ConfigureAwait(false);
        // The newline ends the request line the worker reads.
        await input.WriteAsync("\n"u8.ToArray(), ct).ConfigureAwait(false);
        await input.FlushAsync(ct).ConfigureAwait(false);
        var line = await _process.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
        // A closed output stream or a reply line at least MaxLineBytes characters long counts as
        // an I/O failure.
        if (line is null || line.Length >= MaxLineBytes)
            throw new IOException("Invalid private radio response.");
        using var document = JsonDocument.Parse(line);
        // Cloned so the element outlives the disposed document.
        return document.RootElement.Clone();
    }

    private static JsonElement Require(JsonElement result)
    {
        // Succeeds only when the reply has a value and ok is true. Otherwise the worker's error
        // text, or a generic message, is thrown as InvalidOperationException. Because this runs
        // outside Call, such an error leaves the worker usable.
        if (result.TryGetProperty("value", out var value) &&
            result.GetProperty("ok").GetBoolean())
            return value;
        var error = result.TryGetProperty("error", out var problem)
            ? problem.GetString()
            : null;
        throw new InvalidOperationException(error ?? "Private radio is unavailable.");
    }

    private static object Route(VoiceFrame frame) => new
    {
        netId = frame.NetId,
        org = frame.OrgId,
        speaker = frame.SpeakerId,
        session = frame.SessionId,
        seq = frame.Sequence,
        sent = frame.SentAt
    };

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls do nothing, and taking the gate first waits for any exchange in
            // progress.
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (!_process.HasExited)
                {
                    // Waits at most a second for the killed process; an InvalidOperationException
                    // from a process that exited in between is ignored.
                    _process.Kill();
                    _process.WaitForExit(1000);
                }
            }
            catch (InvalidOperationException) { }
            finally { _process.Dispose(); }
        }
    }
}

public sealed record ParticipantWorkerSettings(string Worker, string Sha256, string Vault, byte[] Key);
