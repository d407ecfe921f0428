/*
 * Immutable record holding a window's start and end instants as DateTimeOffset values.
 */
namespace BelvoVio.Updater;
public sealed record LiveWindow(DateTimeOffset StartUtc,DateTimeOffset EndUtc);
