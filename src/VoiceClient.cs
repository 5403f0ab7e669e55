/*
 * Runs one voice session against a relay, over QUIC or else WebSocket. ConnectAsync authenticates
 * with a welcome and renew handshake, then starts a background receive loop. Public requests
 * (renew, probe, media probe, roster, frequency key) are serialized by one semaphore. Each stores
 * its request id or nonce and a completion source in a pending field guarded by the lock on
 * _sequences, and the loop completes it when the matching reply arrives. Audio is protected on
 * send and opened on receive by participant media, a frequency key or the group cipher, then
 * queued for Frames. A terminal control message, a wire failure or disposal cancels _stop, which
 * ends the loop and completes the frame channel.
 */
using System.Collections.Concurrent;
using System.Net.Quic;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace ZenlaTec.Core;

public sealed class VoiceClient : IAsyncDisposable
{
    /// <summary>
    /// Marks the end of the session, and Connected reads it. It is cancelled by a terminal control
    /// message, a receive failure, a frequency key registration that fails after it started, or
    /// DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds up to 32 received frames. When the channel is full, a write discards the oldest queued
    /// frame, so a slow reader gets the newest audio. Only one reader is allowed.
    /// </summary>
    private readonly Channel<VoiceFrame> _frames = Channel.CreateBounded<VoiceFrame>(new BoundedChannelOptions(32)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    private readonly IVoiceWire _wire;
    /// <summary>
    /// The receive loop started by the constructor. DisposeAsync awaits it before disposing the
    /// wire.
    /// </summary>
    private readonly Task _receive;
    /// <summary>
    /// Per-net outgoing sequence counters, so each net's first frame is numbered 1. The dictionary
    /// instance is also the lock object for every pending-request field.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, long> _sequences = new();
    /// <summary>
    /// Server clock minus local clock, in milliseconds. It is seeded from the welcome and then
    /// smoothed by each unsolicited control message that carries a server time.
    /// </summary>
    private long _clockOffset;
    private readonly GroupCipher? _cipher;
    private readonly IParticipantMedia? _participantMedia;
    private FrequencyCipher? _frequencyKey;
    /// <summary>
    /// While true, every non-participant net neither sends nor opens frames. It is set for the
    /// whole frequency key registration and during a key drop on renewal.
    /// </summary>
    private bool _frequencyChanging;
    private bool _frequencyKeySupported;
    /// <summary>
    /// Guards _frequencyKey and _frequencyChanging, for both the send path and the receive path.
    /// </summary>
    private readonly object _frequencySync = new();
    /// <summary>
    /// Each pending field below holds at most one outstanding request. It is set before the request
    /// is sent, completed by the receive loop, and cleared in the caller's finally block, all under
    /// the lock on _sequences.
    /// </summary>
    private (Guid RequestId, TaskCompletionSource<string> Reply)? _pendingFrequencyControl;
    /// <summary>
    /// The participant net sent with each renew. A plain RenewAsync resends it, and
    /// SelectParticipantAsync replaces it only after the relay installs the reply.
    /// </summary>
    private Guid? _participantNetId;
    /// <summary>
    /// A count of 1 lets only one renew, probe, media probe, roster or frequency key operation run
    /// at a time, so each pending field has a single owner.
    /// </summary>
    private readonly SemaphoreSlim _renewal = new(1);
    private (Guid RequestId, TaskCompletionSource<bool> Reply)? _pendingRenewal;
    private (Guid RequestId, TaskCompletionSource<bool> Reply)? _pendingProbe;
    private (Guid RequestId, TaskCompletionSource<ChannelRoster> Reply)? _pendingRoster;
    /// <summary>
    /// A media probe is matched by its random nonce instead of a request id. Its echo can come back
    /// as an audio frame or as a "media-probe" control message.
    /// </summary>
    private (byte[] Nonce, TaskCompletionSource<bool> Reply)? _pendingMediaProbe;
    /// <summary>
    /// Becomes true after the first successful ProbeAsync. Until then, ProbeMediaAsync and
    /// RosterAsync run a probe first.
    /// </summary>
    private bool _interactiveChecks;
    /// <summary>
    /// A value of -1 means no round trip has been measured yet, and RoundTripMs reports that as
    /// null.
    /// </summary>
    private long _roundTripMs = -1;
    private long _lateFrames;
    /// <summary>
    /// The current grant state. It is replaced as a whole through Interlocked.Exchange, so readers
    /// take one consistent snapshot through State.
    /// </summary>
    private ServerControl _state;
    public string Transport => _wire.Transport;
    public ServerControl State => Volatile.Read(ref _state);
    public event Action<ServerControl>? StateChanged;
    public bool Connected => !_stop.IsCancellationRequested;
    public Guid? FrequencyKeyNetId { get { lock (_frequencySync) return _frequencyKey?.NetId; } }
    public long? RoundTripMs => Interlocked.Read(ref _roundTripMs) is { } ms and >= 0 ? ms : null;
    public long LateFrames => Interlocked.Read(ref _lateFrames);
    public ChannelReader<VoiceFrame> Frames => _frames.Reader;
    /// <summary>
    /// The participant media must carry non-empty organization and profile ids. When a media bundle
    /// is also given, the ids must match the bundle's. Any group-encrypted net needs a cipher, and
    /// the bundle's session must be the welcome's session. A failure throws VoiceAuthException, and
    /// the cipher built so far is disposed.
    /// </summary>
    private VoiceClient(IVoiceWire wire, ServerControl welcome, MediaBundle? media, IParticipantMedia? participantMedia)
    {
        if (participantMedia is not null && (participantMedia.OrganizationId == Guid.Empty ||
            participantMedia.ProfileId == Guid.Empty ||
            media is not null && (media.OrgId != participantMedia.OrganizationId || media.ProfileId != participantMedia.ProfileId)))
            throw new VoiceAuthException();
        _participantMedia = participantMedia;
        _cipher = media is null ? null : new GroupCipher(media, welcome.Nets);
        if (welcome.Nets.Any(n => n.GroupEncrypted) && _cipher is null) throw new VoiceAuthException();
        if (media is not null && media.SessionId != welcome.SessionId)
        {
            _cipher?.Dispose();
            throw new VoiceAuthException();
        }
        _wire = wire; _state = welcome;
        // For example, a server time of 1_000_500 ms against a local 1_000_000 ms gives an offset
        // of +500.
        _clockOffset = welcome.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Started last, so the loop already sees _wire and _state assigned.
        _receive = ReceiveAsync();
    }

    /// <summary>
    /// The handshake first reads an unsolicited welcome. It then sends a renew with the ticket and
    /// requires a welcome that echoes the request id, has sequence 1, keeps the same session and
    /// participant, and expires within the next 30 seconds. Only then is the client built. Every
    /// step shares one 6 second budget.
    /// </summary>
    public static async Task<VoiceClient> ConnectAsync(Uri endpoint, string ticket, bool preferQuic, CancellationToken ct, string? testCertificateSha256 = null, MediaBundle? media = null, IParticipantMedia? participantMedia = null, Guid? participantNetId = null)
    {
        IVoiceWire? wire = null;
        VoiceClient? client = null;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cancel.CancelAfter(6000);
        try
        {
            if (preferQuic)
            {
                try { wire = await QuicWire.ConnectAsync(endpoint, testCertificateSha256, cancel.Token); }
                catch (Exception error) when (error is QuicException or SocketException or IOException or NotSupportedException)
                {
                    // Falls back to WebSocket only when the QUIC failure did not come from the
                    // caller's cancellation or the timeout.
                    if (cancel.IsCancellationRequested) throw;
                    wire = null;
                }
            }
            wire ??= await WebSocketWire.ConnectAsync(endpoint, testCertificateSha256, cancel.Token);
            var welcome = await wire.ReceiveAsync(cancel.Token);
            if (welcome.Kind != WireKind.Control) throw new VoiceAuthException();
            var first = VoiceProtocol.Decode<ServerControl>(welcome.Data);
            // The first welcome must be unsolicited, have a positive sequence and a non-negative
            // server time, and match the media bundle's session when a bundle is given.
            if (first is not { Kind: "welcome" } || first.Sequence is not > 0 || first.RequestId != null ||
                first.ServerTime is < 0 || media?.SessionId is { } mediaSession && mediaSession != first.SessionId)
                throw new VoiceAuthException();
            var renew = new ClientControl("renew", ticket,
                RequestId: Guid.NewGuid(), ParticipantNetId: participantNetId);
            await wire.SendAsync(new WireMessage(WireKind.Control, VoiceProtocol.Encode(renew)), cancel.Token);
            var update = await wire.ReceiveAsync(cancel.Token);
            if (update.Kind != WireKind.Control) throw new VoiceAuthException();
            var reply = VoiceProtocol.Decode<ServerControl>(update.Data);
            if (reply.Kind == "error")
            {
                var error = reply.Error;
                // Two specific server errors become a sign-in prompt, and any other error text is
                // passed through.
                throw new InvalidOperationException(error is "ticket expired" or "invalid control packet"
                    ? "Sign in again to refresh server authorization."
                    : error ?? "Server rejected the connection.");
            }
            // For example, at now = 1000 s an ExpiresAt of 1000 or 1031 is rejected, while 1001
            // through 1030 is accepted. The renewed welcome must also carry no development
            // session, client certificates or supported ciphers.
            if (reply is not { Kind: "welcome" } ||
                reply.RequestId != renew.RequestId || reply.Sequence != 1 ||
                reply.DevelopmentSession != null || reply.ClientCertificates != null || reply.SupportedCiphers != null ||
                reply.SessionId != first.SessionId || reply.Participant != first.Participant ||
                reply.ServerTime is < 0 ||
                reply.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                reply.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30)
                throw new VoiceAuthException();
            // A selected net must be present among the granted nets and allow transmit.
            if (reply.SelectedNet is { } selectedNet && reply.Nets.FirstOrDefault(n => n.Id == selectedNet)?.CanTransmit != true)
                throw new VoiceAuthException();
            client = new VoiceClient(wire, reply, media, participantMedia);
            client._participantNetId = participantNetId;
            // This ping carries a fresh request id that no pending probe holds.
            await wire.SendAsync(new WireMessage(WireKind.Control, VoiceProtocol.Encode(new ClientControl("ping", null, RequestId: Guid.NewGuid()))), cancel.Token);
            return client;
        }
        catch
        {
            // Any failure after the wire opened closes it, so a half-built connection is never
            // left open. A client already built is disposed whole, with its wire.
            if (client != null) await client.DisposeAsync();
            else if (wire != null) await wire.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Requires a granted net that allows transmit, a live session and a grant that has not expired
    /// by server time. The clock offset is whole seconds, so an offset of 2_500 ms shifts the check
    /// by 2 s. Sequence numbers come from the per-net counter and throw OverflowException when they
    /// overflow.
    /// </summary>
    public async ValueTask TransmitAsync(Guid netId, ReadOnlyMemory<byte> opus, CancellationToken ct = default)
    {
        var current = State;
        var grant = current.Nets.FirstOrDefault(n => n.Id == netId) ?? throw new VoiceAuthException();
        if (!Connected || !grant.CanTransmit || current.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Volatile.Read(ref _clockOffset) / 1000)
            throw new VoiceAuthException();
        var frame = new VoiceFrame(netId, _cipher?.ProfileId ?? Guid.Empty, (ulong)_sequences.AddOrUpdate(netId, 1, (_, prior) => checked(prior + 1)),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(ref _clockOffset), opus.ToArray(), _cipher?.SessionId ?? Guid.Empty,
            _cipher?.OrgId ?? Guid.Empty);
        // Participant-scope nets and pinned nets go through participant sealing. If only one of
        // the two holds, or no participant media exists, the frame is silently not sent.
        var participantScope = grant.Scope == VoiceProtocol.ParticipantScope;
        var pinned = _participantMedia?.HasPin(netId) == true;
        if (participantScope || pinned)
        {
            if (!participantScope || !pinned || _participantMedia is not { } participant) return;
            frame = frame with
            {
                OrgId = participant.OrganizationId,
                SpeakerId = participant.ProfileId,
                SessionId = current.SessionId
            };
            // The sealed frame carries the participant's organization and profile and the current
            // session. Output that does not have the participant media form is not sent.
            var sealed_ = participant.Seal(frame);
            if (sealed_ is null || !VoiceProtocol.IsParticipantMedia(sealed_)) return;
            frame = frame with { Opus = sealed_ };
        }
        else
        {
            // A key change in progress drops the frame. A frequency key for this net is used only
            // with a group cipher and a grant that allows it. Otherwise the group cipher protects
            // the frame, and a group-encrypted net with no cipher throws.
            lock (_frequencySync)
            {
                if (_frequencyChanging) return;
                if (_frequencyKey is { } key && key.NetId == netId)
                {
                    if (_cipher is null || !FrequencyGrants.CanUseFrequencyKey(grant)) return;
                    frame = key.Protect(frame);
                }
                else if (_cipher is not null) frame = _cipher.Protect(frame, grant);
                else if (grant.GroupEncrypted) throw new VoiceAuthException();
            }
        }

        // Each send gets 100 ms. On QUIC, a timeout not caused by the caller or by _stop just
        // loses this frame. On other transports, or after a real cancellation, the exception
        // propagates.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        deadline.CancelAfter(100);
        try
        {
            await _wire.SendAsync(new WireMessage(WireKind.Audio, frame.Encode()), deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !_stop.IsCancellationRequested && Transport == "quic-tls13")
        {
            // QUIC datagrams are deliberately latest-only.
        }
    }

    /// <summary>
    /// Keeps the current participant selection.
    /// </summary>
    public Task RenewAsync(string ticket, CancellationToken ct, MediaBundle? media = null) =>
        RenewAuthorizationAsync(ticket, ct, media, changeSelection: false, selected: null);

    /// <summary>
    /// Installs the frequency key when netId and key are both given, or clears it when both are
    /// null; any other mix throws. It needs a group cipher and has 4 s in total. Relay support is
    /// probed once, then the changing flag pauses non-participant traffic until the relay confirms
    /// with "frequency-key-set".
    /// </summary>
    public async Task SetFrequencyKeyAsync(Guid? netId, string? key, CancellationToken ct)
    {
        if (_cipher is null || netId.HasValue != (key is not null)) throw new VoiceAuthException();
        var candidate = netId is { } id && key is not null ? new FrequencyCipher(id, key) : null;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        operation.CancelAfter(4000);
        var acquired = false;
        var registrationStarted = false;
        try
        {
            await _renewal.WaitAsync(operation.Token);
            acquired = true;
            if (!_frequencyKeySupported)
            {
                var probe = await ExchangeFrequencyControlAsync(
                    new ClientControl("ping", null, Features: FrequencyGrants.FrequencyKeyFeature), operation.Token);
                _frequencyKeySupported = probe == "frequency-key-supported";
                if (!_frequencyKeySupported) throw new InvalidOperationException("The relay needs the frequency key update.");
            }
            lock (_frequencySync) _frequencyChanging = true;
            registrationStarted = true;
            var request = new ClientControl("frequency-key", null, netId, candidate is not null);
            var reply = await ExchangeFrequencyControlAsync(request, operation.Token);
            if (reply != "frequency-key-set") throw new VoiceAuthException();
            lock (_frequencySync)
            {
                // Nulling candidate keeps the finally block from disposing the key just installed.
                _frequencyKey?.Dispose();
                _frequencyKey = candidate;
                candidate = null;
            }
        }
        catch
        {
            // Once the registration request has started, any failure or timeout ends the whole
            // session.
            if (registrationStarted) _stop.Cancel();
            throw;
        }
        finally
        {
            // Disposes a candidate key that was never installed.
            candidate?.Dispose();
            if (acquired)
            {
                lock (_frequencySync) _frequencyChanging = false;
                lock (_sequences) _pendingFrequencyControl = null;
                _renewal.Release();
            }
        }
    }

    private async Task<string> ExchangeFrequencyControlAsync(ClientControl control, CancellationToken ct)
    {
        var requestId = Guid.NewGuid();
        // Continuations run asynchronously, so completing this source under the receive loop's
        // lock does not run the caller's code inline on the loop.
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast reply can still find its pending entry.
        lock (_sequences) _pendingFrequencyControl = (requestId, reply);
        await _wire.SendAsync(new WireMessage(WireKind.Control,
            VoiceProtocol.Encode(control with { RequestId = requestId })), ct);
        return await reply.Task.WaitAsync(ct);
    }

    /// <summary>
    /// A non-null net must be pinned in the participant media. A null net sends no participant net.
    /// </summary>
    public Task SelectParticipantAsync(Guid? netId, string ticket, MediaBundle media, CancellationToken ct)
    {
        if (netId is { } selected && _participantMedia?.HasPin(selected) != true) throw new VoiceAuthException();
        return RenewAuthorizationAsync(ticket, ct, media, changeSelection: true, selected: netId);
    }

    /// <summary>
    /// Waits up to 5 s in total. When a group cipher exists, new media is required and staged. The
    /// receive loop resolves the pending renewal with true only when a welcome passed its install
    /// checks and replaced State. After that the selection is stored, the media committed and the
    /// round trip recorded.
    /// </summary>
    private async Task RenewAuthorizationAsync(string ticket, CancellationToken ct, MediaBundle? media, bool changeSelection, Guid? selected)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        deadline.CancelAfter(5000);
        await _renewal.WaitAsync(deadline.Token);
        try
        {
            if (_cipher is not null)
            {
                if (media is null) throw new VoiceAuthException();
                // The new media is staged until the relay accepts the renew. The finally block
                // always cancels the stage, so it never outlives this call.
                _cipher.Stage(media);
            }
            var requestId = Guid.NewGuid();
            var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sequences) _pendingRenewal = (requestId, reply);
            var start = Environment.TickCount64;
            // With changeSelection false, the stored selection is sent again unchanged.
            var participantNetId = changeSelection ? selected : _participantNetId;
            await _wire.SendAsync(new WireMessage(WireKind.Control, VoiceProtocol.Encode(new ClientControl(
                "renew", ticket, RequestId: requestId, ParticipantNetId: participantNetId))), deadline.Token);
            // A reply that installed no state (an error, or a welcome that failed the install
            // checks) fails the renew, so the selection and staged media are not kept.
            if (!await reply.Task.WaitAsync(deadline.Token)) throw new VoiceAuthException();
            _participantNetId = participantNetId;
            // The staged media is committed against the renewed grants. A bundle they refuse
            // throws here and the finally block drops it, so the old keys stay in use.
            _cipher?.Commit(State.Nets);
            // The recorded round trip covers the renew request through its installed reply.
            Interlocked.Exchange(ref _roundTripMs, Environment.TickCount64 - start);
        }
        finally
        {
            lock (_sequences) _pendingRenewal = null;
            _cipher?.CancelStage();
            _renewal.Release();
        }
    }

    /// <summary>
    /// Sends a ping with a fresh request id and waits up to 3 s. The receive loop completes it for
    /// a matching welcome with the same session and participant, or for a goodbye, error, redirect
    /// or transfer. The elapsed milliseconds are stored and returned.
    /// </summary>
    public async Task<long> ProbeAsync(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        deadline.CancelAfter(3000);
        await _renewal.WaitAsync(deadline.Token);
        try
        {
            var requestId = Guid.NewGuid();
            var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sequences) _pendingProbe = (requestId, reply);
            var start = Environment.TickCount64;
            await _wire.SendAsync(new WireMessage(WireKind.Control,
                VoiceProtocol.Encode(new ClientControl("ping", null, RequestId: requestId))), deadline.Token);
            await reply.Task.WaitAsync(deadline.Token);
            _interactiveChecks = true;
            var value = Environment.TickCount64 - start;
            Interlocked.Exchange(ref _roundTripMs, value);
            return value;
        }
        finally { lock (_sequences) _pendingProbe = null; _renewal.Release(); }
    }

    /// <summary>
    /// Sends a random nonce as an audio frame on the probe net with sequence 0. It completes when
    /// the nonce comes back, either as an audio frame whose payload equals it or as a "media-probe"
    /// control message carrying it. An "error" reply throws VoiceAuthException.
    /// </summary>
    public async Task<long> ProbeMediaAsync(CancellationToken ct)
    {
        if (!_interactiveChecks) await ProbeAsync(ct);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        deadline.CancelAfter(3000);
        await _renewal.WaitAsync(deadline.Token);
        try
        {
            var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(VoiceProtocol.MediaProbeBytes);
            var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sequences) _pendingMediaProbe = (nonce, reply);
            var start = Environment.TickCount64;
            var probe = new VoiceFrame(VoiceProtocol.MediaProbeId, Guid.Empty, 0,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(ref _clockOffset), nonce);
            await _wire.SendAsync(new WireMessage(WireKind.Audio, probe.Encode()), deadline.Token);
            await reply.Task.WaitAsync(deadline.Token);
            return Environment.TickCount64 - start;
        }
        finally { lock (_sequences) _pendingMediaProbe = null; _renewal.Release(); }
    }

    /// <summary>
    /// The query may be at most 80 characters, and the page must be between 0 and 100. An "error"
    /// reply, or a roster reply without a roster, throws VoiceAuthException.
    /// </summary>
    public async Task<ChannelRoster> RosterAsync(Guid netId, string query, int page, CancellationToken ct)
    {
        if (!_interactiveChecks) await ProbeAsync(ct);
        if (query.Length > 80 || page is < 0 or > 100) throw new ArgumentException("Invalid roster search.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        deadline.CancelAfter(3000);
        await _renewal.WaitAsync(deadline.Token);
        try
        {
            var requestId = Guid.NewGuid();
            var reply = new TaskCompletionSource<ChannelRoster>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sequences) _pendingRoster = (requestId, reply);
            await _wire.SendAsync(new WireMessage(WireKind.Control, VoiceProtocol.Encode(new ClientControl(
                "roster", null, netId, null, requestId, query, page))), deadline.Token);
            return await reply.Task.WaitAsync(deadline.Token);
        }
        finally { lock (_sequences) _pendingRoster = null; _renewal.Release(); }
    }

    /// <summary>
    /// Runs until _stop is cancelled. Each control message is checked against every pending request
    /// kind in turn, and each audio frame is checked against the current grants.
    /// </summary>
    private async Task ReceiveAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var message = await _wire.ReceiveAsync(_stop.Token);
                if (message.Kind == WireKind.Control)
                {
                    var control = VoiceProtocol.Decode<ServerControl>(message.Data);
                    var solicited = control.RequestId != null;
                    if (!solicited && control.ServerTime is >= 0)
                    {
                        var adjusted = control.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var currentOffset = Interlocked.Read(ref _clockOffset);
                        // Smoothing moves one eighth of the way toward each new sample. For
                        // example, an offset of 400 and a sample of 480 give (2800 + 480) / 8 =
                        // 410.
                        Interlocked.Exchange(ref _clockOffset, (currentOffset * 7 + adjusted) / 8);
                    }
                    var renewAccepted = false;
                    var renewInstalled = false;
                    var probeAccepted = false;
                    // Unsolicited messages and errors pass. Any other solicited message needs a
                    // positive sequence to be considered as a renew reply.
                    var renewalValid = control.RequestId == null || control.Kind == "error" ||
                        control.Sequence is > 0 && (control.Sequence is not null || control.Kind == "redirect");
                    // A solicited probe reply that is not an error must be a welcome with a
                    // positive sequence.
                    var probeValid = control.RequestId == null || control.Kind == "error" ||
                        control.Sequence is > 0 && control.Kind == "welcome";
                    // An unsolicited message counts for the roster only as an error. A solicited
                    // one must carry the pending roster's id and be "roster" or "error".
                    var rosterValid = control.RequestId is null ? control.Kind == "error" :
                        _pendingRoster?.RequestId == control.RequestId && control.Kind is "roster" or "error";
                    // Applies only while a media probe is pending and only to "media-probe" or
                    // "error" messages.
                    var mediaProbeValid = _pendingMediaProbe != null && control.Kind is "media-probe" or "error";
                    var frequencyControlValid = control.RequestId is null ? control.Kind == "error" :
                        _pendingFrequencyControl?.RequestId == control.RequestId &&
                        control.Kind is "frequency-key-set" or "frequency-key-supported" or "frequency-key-unavailable" or "error";
                    // Development session, client certificate and cipher fields are tolerated only
                    // on an unsolicited welcome.
                    var extraneous = (control.DevelopmentSession != null || control.ClientCertificates != null || control.SupportedCiphers != null) &&
                        (control.RequestId != null || control.Kind != "welcome");
                    lock (_sequences)
                    {
                        // Renewal is matched first, so one reply never answers both a pending
                        // renewal and a pending probe.
                        if (_pendingRenewal is { } pending && pending.RequestId == control.RequestId && renewalValid)
                        {
                            renewAccepted = control.Kind == "welcome" && control.SessionId == State.SessionId && control.Participant == State.Participant ||
                                control.Kind is "goodbye" or "error" or "redirect" or "transfer";
                        }
                        else if (_pendingProbe is { } probe && probe.RequestId == control.RequestId && probeValid)
                        {
                            probeAccepted = control.Kind == "welcome" && control.SessionId == State.SessionId && control.Participant == State.Participant ||
                                control.Kind is "goodbye" or "error" or "redirect" or "transfer";
                        }
                    }
                    if (renewalValid)
                    {
                        // Installs only a reply with nets and an expiry within the next 30 s. Its
                        // selected net must allow transmit, and a previously selected participant
                        // net must still be participant scope.
                        if (renewAccepted && control.Nets.Length > 0 &&
                            control.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
                            control.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30 &&
                            (control.SelectedNet is not { } selected || control.Nets.Any(n => n.Id == selected && n.CanTransmit)) &&
                            (_participantNetId is not { } previous || control.Nets.Any(n => n.Id == previous && n.Scope == VoiceProtocol.ParticipantScope)))
                        {
                            // Token, DTLS fingerprint, media port and the handshake-only fields
                            // keep their current values, not the renewal's.
                            var preserved = control with
                            {
                                Token = State.Token,
                                DtlsFingerprint = State.DtlsFingerprint,
                                MediaPort = State.MediaPort,
                                ClientCertificates = State.ClientCertificates,
                                SupportedCiphers = State.SupportedCiphers,
                                DevelopmentSession = State.DevelopmentSession
                            };
                            // A frequency key whose net the renewed grants no longer hold, or no
                            // longer allow a key on, is dropped. The swap happens under the
                            // changing flag.
                            if (_frequencyKey is { } frequencyKey && !control.Nets.Any(n => n.Id == frequencyKey.NetId && FrequencyGrants.CanUseFrequencyKey(n)))
                                lock (_frequencySync)
                                {
                                    _frequencyChanging = true;
                                    _frequencyKey.Dispose();
                                    _frequencyKey = null;
                                    _frequencyChanging = false;
                                }
                            Interlocked.Exchange(ref _state, preserved);
                            // Only a welcome counts as installed. A goodbye, error, redirect or
                            // transfer resolves the renew with false.
                            renewInstalled = control.Kind == "welcome";
                        }
                        if (renewAccepted && control.RequestId == _pendingRenewal?.RequestId)
                        {
                            // Checked again under the lock because the caller's finally block may
                            // already have cleared the pending renewal after a timeout.
                            lock (_sequences) if (_pendingRenewal?.RequestId == control.RequestId) _pendingRenewal.Value.Reply.TrySetResult(renewInstalled);
                        }
                    }
                    if (probeValid)
                    {
                        if (probeAccepted && control.RequestId == _pendingProbe?.RequestId)
                        {
                            lock (_sequences) if (_pendingProbe?.RequestId == control.RequestId) _pendingProbe.Value.Reply.TrySetResult(true);
                        }
                    }
                    if (rosterValid && control.RequestId == _pendingRoster?.RequestId)
                    {
                        lock (_sequences)
                        {
                            if (_pendingRoster is { } roster && roster.RequestId == control.RequestId)
                            {
                                if (control is { Kind: "roster", Roster: { } result }) roster.Reply.TrySetResult(result);
                                else roster.Reply.TrySetException(new VoiceAuthException());
                            }
                        }
                    }
                    if (mediaProbeValid)
                    {
                        lock (_sequences)
                        {
                            // A missing nonce is compared as empty, so it never matches the
                            // pending nonce.
                            if (_pendingMediaProbe is { } pending && pending.Nonce.SequenceEqual(control.Nonce ?? []))
                            {
                                if (control.Kind == "error") pending.Reply.TrySetException(new VoiceAuthException());
                                else pending.Reply.TrySetResult(true);
                            }
                        }
                    }
                    if (frequencyControlValid)
                    {
                        lock (_sequences)
                        {
                            if (_pendingFrequencyControl is { } pending && pending.RequestId == control.RequestId)
                            {
                                if (control.Kind is "frequency-key-supported" or "frequency-key-set")
                                {
                                    // Either success reply marks frequency keys as supported for
                                    // later calls.
                                    _frequencyKeySupported = true;
                                    pending.Reply.TrySetResult(control.Kind);
                                }
                                else pending.Reply.TrySetException(control.Kind == "error"
                                    ? new VoiceAuthException()
                                    : new InvalidOperationException("The relay cannot confirm a protected frequency key."));
                            }
                        }
                    }
                    // StateChanged fires only for an answered renewal, for a probe, roster,
                    // media-probe or frequency reply without extraneous fields, or for a terminal
                    // kind. Every other message is ignored.
                    if (!renewAccepted && !((probeAccepted || rosterValid || control.Kind == "media-probe" || frequencyControlValid) && !extraneous) && !(control.Kind is "transfer" or "redirect" or "goodbye" or "error"))
                        continue;
                    StateChanged?.Invoke(State);
                    // Terminal kinds end the session after listeners have seen the final state.
                    if (control.Kind is "goodbye" or "redirect" or "transfer" or "error")
                    {
                        _stop.Cancel();
                        break;
                    }
                    continue;
                }
                // Messages of any other kind are skipped.
                if (message.Kind != WireKind.Audio) continue;
                try
                {
                    // A FormatException while decoding drops only this frame, and the loop
                    // continues.
                    var frame = VoiceFrame.Decode(message.Data);
                    // A probe echo is recognized by its net id and completes the pending media
                    // probe when its payload equals the nonce. It never reaches Frames.
                    if (frame.NetId == VoiceProtocol.MediaProbeId)
                    {
                        if (_pendingMediaProbe is { } pending && frame.Opus.SequenceEqual(pending.Nonce))
                            pending.Reply.TrySetResult(true);
                        continue;
                    }
                    var current = State;
                    var grant = current.Nets.FirstOrDefault(n => n.Id == frame.NetId);
                    // A frame is dropped if its net is not granted, its sequence is 0 (only the
                    // media probe uses 0), its timestamp is non-positive, or its timestamp is more
                    // than 10 s ahead of local time.
                    if (grant is null || frame.Sequence == 0 || frame.SentAt <= 0 || frame.SentAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10_000) continue;
                    // Null means the frame could not be opened under its grant, so it is dropped.
                    var opened = OpenMedia(frame, grant);
                    if (opened is null) continue;
                    frame = opened;
                    if (!_frames.Writer.TryWrite(frame)) Interlocked.Increment(ref _lateFrames);
                }
                catch (FormatException)
                {
                }
            }
        }
        // A failed wire, a remote close or an undecodable message ends the session too.
        catch (Exception) { _stop.Cancel(); }
        finally { _frames.Writer.TryComplete(); }
    }

    /// <summary>
    /// Follows the same participant, frequency key and group cipher choice as TransmitAsync,
    /// returning null for any frame that must be dropped.
    /// </summary>
    private VoiceFrame? OpenMedia(VoiceFrame frame, NetGrant grant)
    {
        var participantScope = grant.Scope == VoiceProtocol.ParticipantScope;
        var pinned = _participantMedia?.HasPin(frame.NetId) ?? false;
        if (participantScope || pinned)
        {
            if (!participantScope || !pinned || _participantMedia is not { } participant ||
                !VoiceProtocol.IsParticipantMedia(frame.Opus))
                return null;
            var opened = participant.Open(frame);
            // Opened audio must be between 1 and MaxOpusBytes long.
            if (opened is null || opened.Length is < 1 or > VoiceProtocol.MaxOpusBytes) return null;
            return frame with { Opus = opened };
        }
        lock (_frequencySync)
        {
            // Every non-participant frame is dropped while a frequency key change is in progress.
            if (_frequencyChanging) return null;
            if (_frequencyKey?.NetId == frame.NetId)
                return FrequencyGrants.CanUseFrequencyKey(grant) ? _frequencyKey.Open(frame) : null;
            // A frequency-encrypted frame on a key-eligible net with no key held is dropped
            // instead of being given to the group cipher.
            if (FrequencyGrants.CanUseFrequencyKey(grant) && FrequencyCipher.IsEncrypted(frame.Opus)) return null;
            // Without a group cipher, frames pass through unchanged only on nets that are not
            // group encrypted.
            return _cipher is not null ? _cipher.Unprotect(frame, grant) : grant.GroupEncrypted ? null : frame;
        }
    }

    /// <summary>
    /// Cancels _stop first so the loop exits, then allows 500 ms for a graceful close and ignores
    /// the listed close errors. It awaits the loop, which completes the frame channel, and only
    /// then disposes the wire, the ciphers and the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { using var closeDeadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)); await _wire.CloseAsync(closeDeadline.Token); }
        catch (Exception error) when (error is IOException or WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        // The loop finishes before the wire is disposed, so it never reads from a disposed wire.
        await _receive;
        await _wire.DisposeAsync();
        _cipher?.Dispose();
        lock (_frequencySync) _frequencyKey?.Dispose();
        _stop.Dispose();
    }
}
