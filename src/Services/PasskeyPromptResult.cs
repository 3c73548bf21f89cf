namespace Tuner.Services;

/// <summary>Outcome of a passkey prompt, with the assertion or an error name.</summary>
public sealed record PasskeyPromptResult(
    PasskeyPromptOutcome Outcome,
    PasskeyAssertion? Assertion = null,
    string? ErrorName = null);
