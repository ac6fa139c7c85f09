/*
 * Holds one 64-digit hexadecimal constant for use inside the assembly.
 */
namespace Belvonia.Tools.Server;

internal static class GuardStamp
{
	internal const string Hash = "535D6D4359927746839A8087E2B7B7796581EF7FAA8E4F86E786F8CD6EA49E91";
}
