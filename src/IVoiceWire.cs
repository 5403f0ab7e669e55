/*
 * Contract for an asynchronous transport that sends, receives and closes typed wire messages.
 */
namespace ZenlaTec.Core;

public interface IVoiceWire : IAsyncDisposable
{
    string Transport { get; }
    ValueTask<WireMessage> ReceiveAsync(CancellationToken cancellationToken);
    ValueTask SendAsync(WireMessage message, CancellationToken cancellationToken);
    ValueTask CloseAsync(CancellationToken cancellationToken);
}
