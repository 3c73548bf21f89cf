/*
 * Positional record grouping a passkey login challenge with its relying party, origin, timeout and
 * allowed credential IDs.
 */
using System.Collections.Generic;

namespace Tuner.Services
{
    public sealed record PasskeyLoginChallenge(
        string UserId,
        string Challenge,
        string RpId,
        string Origin,
        uint UserVerification,
        uint TimeoutMs,
        IReadOnlyList<byte[]> AllowCredentialIds);
}
