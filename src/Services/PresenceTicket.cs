using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using Tuner.Models;

namespace Tuner.Services;

/// <summary>
/// Positional record, so equality compares all three strings by value.
/// </summary>
public sealed record PresenceTicket(string SignalPath, string MediaJoinToken, string ChannelId);
