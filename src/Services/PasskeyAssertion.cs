namespace Tuner.Services;

/// <summary>
/// The four WebAuthn assertion outputs, kept as the raw bytes the authenticator produced.
/// </summary>
public sealed record PasskeyAssertion(
    byte[] CredentialId,
    byte[] AuthenticatorData,
    byte[] Signature,
    byte[]? UserHandle);
