/*
 * Derives the REST API base and hub URIs from a single server URL.
 */
namespace CyriLix.Client;

/// <summary>Where the CyriLix hub lives.</summary>
public sealed class RelayClientOptions
{
    public string ServerUrl { get; set; } = "https://relay.example";

    public Uri ApiBase => new(new Uri(ServerUrl), "/api/");
    public Uri HubUrl => new(new Uri(ServerUrl), "/hubs/messages");
}
