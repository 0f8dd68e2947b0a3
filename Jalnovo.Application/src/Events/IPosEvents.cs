namespace Jalnovo.Application.Events;

/// <summary>Live events to every connected screen: tills, tablets, admin browsers. Published after the change is saved.</summary>
public interface IPosEvents
{
    Task Publish(string name, object payload, CancellationToken ct = default);
}
