// Stand-in for the relay's private net HTTP routes, participant-enrollment and participant-delivery.
// The caller's account comes from the bearer, a private radio access string the issuer stand-in
// handed out. Nets, applicants, commits, welcomes and leases are kept in memory.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZenlaTec.Core;

namespace Stubs;

internal sealed class ParticipantNets(TicketIssuer issuer)
{
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Net> _nets = [];
    private readonly Dictionary<string, Guid> _codes = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/participant-enrollment/{netId:guid}", (HttpContext context, Guid netId) =>
            HandleAsync<ParticipantEnrollmentRequest>(context, (caller, body) => Enroll(caller, netId, body)));
        app.MapPost("/participant-delivery/{netId:guid}", (HttpContext context, Guid netId) =>
            HandleAsync<ParticipantRequest>(context, (caller, body) => Deliver(caller.Account, netId, body)));
    }

    private async Task<IResult> HandleAsync<T>(HttpContext context, Func<(ParticipantAccount Account, bool Organize), T, IResult> handle)
    {
        var bearer = context.Request.Headers.Authorization.ToString();
        if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !issuer.Access.TryGetValue(bearer[7..], out var caller))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        T request;
        try { request = VoiceProtocol.Decode<T>(body.ToArray()); }
        catch (Exception error) when (error is System.Text.Json.JsonException or InvalidDataException) { return Results.BadRequest(); }
        lock (_sync) return handle(caller, request);
    }

    private static IResult Json<T>(T value) => Results.Bytes(VoiceProtocol.Encode(value), "application/json");

    private IResult Enroll((ParticipantAccount Account, bool Organize) caller, Guid netId, ParticipantEnrollmentRequest request)
    {
        var account = caller.Account;
        if (request.Action == "list-v2")
        {
            var rooms = _nets.Where(entry => entry.Value.Organizer == account || entry.Value.Members.ContainsKey(account))
                .Select(entry => entry.Value.Room(entry.Key, account)).ToArray();
            return Json(new ParticipantDirectory(caller.Organize, rooms, caller.Organize,
                [.. (request.KnownNets ?? []).Where(id => rooms.All(room => room.Id != id))]));
        }
        if (request.Action == "create")
        {
            if (!caller.Organize || request is not { Label: { } label, SigningKey: { } key }) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!_nets.TryAdd(netId, new Net(account, key, label))) return Results.Conflict();
            return Results.NoContent();
        }
        if (!_nets.TryGetValue(netId, out var net)) return Results.NotFound();
        if (request.Action == "claim")
        {
            if (request is not { Code: { } code, SigningKey: { } signingKey, KeyPackage: { } keyPackage } || _codes.GetValueOrDefault(code) != netId)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            net.Applicants[account] = new ParticipantApplicant(account, signingKey, keyPackage);
            return Results.NoContent();
        }
        if (net.Organizer != account) return Results.StatusCode(StatusCodes.Status403Forbidden);
        switch (request.Action)
        {
            case "invite":
                var invitation = TicketValidator.Base64(RandomNumberGenerator.GetBytes(32));
                _codes[invitation] = netId;
                return Json(new ParticipantInvitation(invitation));
            case "pending":
                return Json(net.Applicants.Values.ToArray());
            case "begin-approval":
                // The applicant leaves the pending list; the commit that names it makes it a member.
                return request.Account is { } applicant && net.Applicants.TryGetValue(applicant, out var held) &&
                    held.SigningKey == request.SigningKey && held.KeyPackage == request.KeyPackage && net.Applicants.Remove(applicant)
                    ? Results.NoContent() : Results.NotFound();
            case "revoke":
                if (request.Account is not { } revoked) return Results.BadRequest();
                net.Members.Remove(revoked);
                net.Welcomes.Remove(revoked);
                return Results.NoContent();
            case "rename" or "delete":
                if (request.Revision != net.Revision) return Results.Conflict();
                if (request.Action == "delete") _nets.Remove(netId);
                else net.Label = request.Label ?? net.Label;
                net.Revision++;
                return Results.NoContent();
        }
        return Results.BadRequest();
    }

    private IResult Deliver(ParticipantAccount account, Guid netId, ParticipantRequest request)
    {
        if (!_nets.TryGetValue(netId, out var net) || net.Organizer != account && !net.Members.ContainsKey(account)) return Results.NotFound();
        switch (request.Action)
        {
            case "read":
                var next = request.After + 1;
                var commit = next is { } epoch ? net.Commits.GetValueOrDefault(epoch) : null;
                var lease = net.Lease is { } current && current.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? current.Payload : null;
                return Json(new ParticipantDeliveryStatus(net.Epoch, false, commit is null ? null : next, commit,
                    net.Welcomes.GetValueOrDefault(account), lease, net.RekeyRequested));
            case "resync":
                net.RekeyRequested = true;
                return Results.NoContent();
        }
        if (net.Organizer != account) return Results.StatusCode(StatusCodes.Status403Forbidden);
        switch (request.Action)
        {
            case "publish" when request.Change is { } change:
                net.Commits[change.Epoch] = change.Commit;
                net.Epoch = Math.Max(net.Epoch, change.Epoch);
                net.RekeyRequested = false;
                if (change.Recipient is { } recipient && change.Welcome is { } welcome)
                {
                    net.Welcomes[recipient] = welcome;
                    net.Members[recipient] = change.Epoch;
                }
                return Results.NoContent();
            case "lease" when request.Lease is { } issued:
                net.Lease = issued;
                return Results.NoContent();
        }
        return Results.BadRequest();
    }

    private sealed class Net(ParticipantAccount organizer, string organizerKey, string label)
    {
        public ParticipantAccount Organizer { get; } = organizer;
        public string Label { get; set; } = label;
        public long Revision { get; set; } = 1;
        public long Epoch { get; set; } = 1;
        public bool RekeyRequested { get; set; }
        public ParticipantLease? Lease { get; set; }
        public Dictionary<ParticipantAccount, ParticipantApplicant> Applicants { get; } = [];
        /// <summary>Each member with the epoch of the welcome that admitted it.</summary>
        public Dictionary<ParticipantAccount, long> Members { get; } = [];
        public Dictionary<ParticipantAccount, byte[]> Welcomes { get; } = [];
        public Dictionary<long, byte[]> Commits { get; } = [];

        public ParticipantRoom Room(Guid id, ParticipantAccount caller) => new(id, Label, Organizer, organizerKey, true, Organizer == caller,
            Members.TryGetValue(caller, out var welcomeEpoch) ? welcomeEpoch : null, Revision);
    }
}
