/*
 * Defines three categories, Xray, Scope and Other, with Xray as default value.
 */
namespace BelvoVio.Venue.Runtime;

internal enum VenueBucket
{
	Xray,
	Scope,
	Other
}
