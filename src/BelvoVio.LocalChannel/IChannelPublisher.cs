namespace BelvoVio.LocalChannel;

/// <summary>Publishes the served pipes where a client finds them (on Windows, the service's
/// registry Parameters key).</summary>
public interface IChannelPublisher
{
    void Publish(IReadOnlyDictionary<PipeKind, PublishedChannel> channels);
}
