/*
 * Names two key scopes, Machine and CurrentUser; Machine is the default value.
 */
namespace BelvoVio.Venue.Runtime;

internal enum VenueTlsKeyScope { Machine, CurrentUser }
