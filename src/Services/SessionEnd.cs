namespace Tuner.Services;

/// <summary>Why the control plane ended this install's session.</summary>
public enum SessionEndReason
{
    /// <summary>The session was revoked (signed out elsewhere, or a credential the server will not take again).</summary>
    RevokedByUser,
    /// <summary>A newer sign-in took this session's place.</summary>
    SupersededByNewSignIn,
    /// <summary>The account was deleted.</summary>
    AccountDeleted,
}

/// <summary>A session the control plane ended, with the server's own words when it gave any.</summary>
public sealed record SessionEnd(SessionEndReason Reason, string? Detail = null);
