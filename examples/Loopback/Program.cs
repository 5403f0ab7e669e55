// Starts the ticket issuer and relay stand-ins on 127.0.0.1, connects two clients on one net,
// transmits a few frames from the first and prints what the second received.
using Stubs;
using ZenlaTec.Core;

using var issuer = new TicketIssuer();
await using var relay = await RelayServer.StartAsync(issuer);
var org = Guid.NewGuid();
var net = new NetGrant(Guid.NewGuid(), "Ops", true);

async Task<VoiceClient> ConnectAsync(string name)
{
    var ticket = issuer.Sign(TicketIssuer.Ticket(org, Guid.NewGuid(), issuer.NewSession(), name, [net]));
    return await VoiceClient.ConnectAsync(relay.Origin, ticket, preferQuic: true, CancellationToken.None, relay.CertificateSha256);
}

await using var alice = await ConnectAsync("Alice");
await using var bob = await ConnectAsync("Bob");
Console.WriteLine($"Alice and Bob are on {net.Label} over {alice.Transport}.");
for (byte i = 1; i <= 3; i++)
{
    await alice.TransmitAsync(net.Id, new byte[] { i, i, i });
    var frame = await bob.Frames.ReadAsync();
    Console.WriteLine($"Bob heard frame {frame.Sequence}: {Convert.ToHexString(frame.Opus)}");
}
