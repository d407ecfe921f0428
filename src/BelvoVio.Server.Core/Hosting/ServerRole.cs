/*
 * Two roles a server process can run as; Gateway is the default.
 */
namespace BelvoVio.Server.Core.Hosting;

public enum ServerRole
{
    Gateway,
    Venue
}
