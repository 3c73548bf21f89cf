/*
 * Bundles three strings into one immutable value that records compare by content.
 */
namespace Tuner.Services;

public sealed record PresenceTicket(string SignalPath, string MediaJoinToken, string ChannelId);
