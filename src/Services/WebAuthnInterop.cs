/*
 * Wraps the Windows WebAuthn platform library to get a passkey assertion from the native consent
 * prompt. IsAvailable checks that the library loads and reports an API version. PromptForAssertion
 * copies the client data, an optional allow list and a cancellation GUID into unmanaged memory,
 * then calls the native get-assertion. It maps the returned HRESULT to a PasskeyPromptOutcome and
 * copies the assertion buffers into managed arrays before a safe handle frees the native result.
 * CancelActivePrompt, run from another thread, reads the static GUID and flag that
 * PromptForAssertion sets, so it only acts while a prompt is running.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Tuner.Services;

/// <summary>
/// Thin P/Invoke veneer over the native Windows passkey platform: webauthn.dll's
/// WebAuthNAuthenticatorGetAssertion.
/// </summary>
public static partial class WebAuthnInterop
{
    /// <summary>Passkey login requires biometric or PIN — no fallback.</summary>
    public const uint UserVerificationRequired = 1;
    /// <summary>Prefer biometric/PIN but allow a presence-only response.</summary>
    public const uint UserVerificationPreferred = 2;
    /// <summary>Prefer not to verify (presence only).</summary>
    public const uint UserVerificationDiscouraged = 3;

    /// <summary>
    /// These values go into the dwVersion field of the client-data, credential and
    /// extended-credential structs.
    /// </summary>
    private const uint ClientDataCurrentVersion = 1;
    private const uint CredentialCurrentVersion = 1;
    private const uint CredentialExCurrentVersion = 1;

    // Options struct versions: the platform API version is clamped into [3, 9]; from version 4
    // on, the allow list is passed as a WEBAUTHN_CREDENTIAL_LIST.
    internal const uint GetAssertionOptionsVersion3 = 3;
    internal const uint GetAssertionOptionsVersion4 = 4;
    internal const uint GetAssertionOptionsVersion9 = 9;

    // Cancelled operation, reported either as ERROR_CANCELLED or as NTE_USER_CANCELLED.
    private const int NTE_USER_CANCELLED = unchecked((int)0x80090036);
    private const int HRESULT_ERROR_CANCELLED = unchecked((int)0x800704C7);
    // No platform credential matched an allowCredentialList.
    private const int NTE_NOT_FOUND = unchecked((int)0x80090011);

    /// <summary>
    /// Examples: an API version of 1 gives 3, 4 gives 4 and 12 gives 9, so older platforms still
    /// receive version-3 options.
    /// </summary>
    internal static uint ResolveOptionsVersion(uint apiVersion)
    {
        return Math.Clamp(apiVersion, GetAssertionOptionsVersion3, GetAssertionOptionsVersion9);
    }

    /// <summary>
    /// Returns true when the export loads and reports version 1 or higher; exceptions other than
    /// the two caught here propagate.
    /// </summary>
    public static bool IsAvailable()
    {
        try
        {
            return GetApiVersionNumber() >= 1;
        }
        catch (DllNotFoundException)
        {
            return false; // webauthn.dll absent before Windows 10 1903
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Drives the native passkey consent prompt and returns the assertion. Blocks until the user
    /// completes, cancels, or the platform timeout elapses — call from a background task.
    /// </summary>
    public static PasskeyPromptResult PromptForAssertion(
        nint hwnd,
        string rpId,
        byte[] clientDataJson,
        uint userVerification,
        uint timeoutMs,
        IReadOnlyList<byte[]> allowCredentialIds)
    {
        // Each helper below adds its pointer to this list, and the finally block frees them all.
        // Every pointer stored in the option structs therefore stays valid until the native call
        // returns.
        var allocations = new List<nint>();
        try
        {
            var clientData = new WEBAUTHN_CLIENT_DATA
            {
                dwVersion = ClientDataCurrentVersion,
                cbClientDataJSON = (uint)clientDataJson.Length,
                pbClientDataJSON = AllocCopy(clientDataJson, ref allocations),
                pwszHashAlgId = AllocUtf16("SHA-256", ref allocations)
            };

            // Options version follows the platform API version, clamped to the supported range.
            var optionsVersion = ResolveOptionsVersion(GetApiVersionNumber());
            // Only one allow-list form is filled. Version 3 uses the by-value CredentialList, and
            // version 4 or later uses pAllowCredentialList, with the other form left zero.
            var useCredentialEx = optionsVersion >= GetAssertionOptionsVersion4;
            // One string buffer is shared by every credential element, so it is allocated and
            // freed only once.
            var credentialType = AllocUtf16("public-key", ref allocations);

            // Zero-value struct = no credential filter.
            var credentialList = new WEBAUTHN_CREDENTIALS();
            var allowCredentialListPtr = nint.Zero;
            // With an empty list, both credentialList and allowCredentialListPtr stay zero and no
            // credential filter is sent.
            if (allowCredentialIds.Count > 0)
            {
                var count = allowCredentialIds.Count;
                if (useCredentialEx)
                {
                    // The extended form needs a contiguous block of structs plus a separate array
                    // of pointers to them. For example, two ids in a 64-bit process take 2 × 32
                    // bytes of structs and 2 × 8 bytes of pointers.
                    var exStride = Marshal.SizeOf<WEBAUTHN_CREDENTIAL_EX>();
                    var exArray = Alloc(exStride * count, ref allocations);
                    var ptrArray = Alloc(IntPtr.Size * count, ref allocations);
                    for (var index = 0; index < count; index++)
                    {
                        // No transports are given — dwTransports 0 leaves the choice to the platform.
                        var element = exArray + (index * exStride);
                        Marshal.StructureToPtr(new WEBAUTHN_CREDENTIAL_EX
                        {
                            dwVersion = CredentialExCurrentVersion,
                            cbId = (uint)allowCredentialIds[index].Length,
                            pbId = AllocCopy(allowCredentialIds[index], ref allocations),
                            pwszCredentialType = credentialType,
                            dwTransports = 0
                        }, element, fDeleteOld: false);
                        // Slot i of the pointer array receives the address of struct i inside
                        // exArray.
                        Marshal.WriteIntPtr(ptrArray + (index * IntPtr.Size), element);
                    }
                    // The list header is also placed in unmanaged memory, because options holds
                    // only a pointer to it.
                    allowCredentialListPtr = Alloc(Marshal.SizeOf<WEBAUTHN_CREDENTIAL_LIST>(), ref allocations);
                    Marshal.StructureToPtr(new WEBAUTHN_CREDENTIAL_LIST
                    {
                        cCredentials = (uint)count,
                        ppCredentials = ptrArray
                    }, allowCredentialListPtr, fDeleteOld: false);
                }
                else
                {
                    // The pre-version-4 form is a single array of WEBAUTHN_CREDENTIAL structs,
                    // with no pointer array, and its header is embedded by value in the options.
                    var stride = Marshal.SizeOf<WEBAUTHN_CREDENTIAL>();
                    var array = Alloc(stride * count, ref allocations);
                    for (var index = 0; index < count; index++)
                    {
                        var element = array + (index * stride);
                        Marshal.StructureToPtr(new WEBAUTHN_CREDENTIAL
                        {
                            dwVersion = CredentialCurrentVersion,
                            cbId = (uint)allowCredentialIds[index].Length,
                            pbId = AllocCopy(allowCredentialIds[index], ref allocations),
                            pwszCredentialType = credentialType
                        }, element, fDeleteOld: false);
                    }
                    credentialList = new WEBAUTHN_CREDENTIALS
                    {
                        cCredentials = (uint)count,
                        pCredentials = array
                    };
                }
            }

            // A cancellation id makes the prompt cancellable through CancelActivePrompt.
            var cancellationIdPtr = nint.Zero;
            // When no id can be obtained, pCancellationId stays zero and CancelActivePrompt does
            // nothing. The GUID is written before the volatile flag is set, so a reader that sees
            // the flag also sees the GUID.
            if (TryGetCancellationId(out var cancellationId))
            {
                cancellationIdPtr = Alloc(Marshal.SizeOf<Guid>(), ref allocations);
                Marshal.StructureToPtr(cancellationId, cancellationIdPtr, fDeleteOld: false);
                _activeCancellationId = cancellationId;
                _promptCancellable = true;
            }

            // Fields that are not set here stay zero, so no extensions, attachment preference or
            // flags are sent.
            var options = new WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS
            {
                dwVersion = optionsVersion,
                dwTimeoutMilliseconds = timeoutMs,
                CredentialList = credentialList,
                dwUserVerificationRequirement = userVerification,
                pCancellationId = cancellationIdPtr,
                pAllowCredentialList = allowCredentialListPtr
            };

            // This call blocks for the whole prompt; rpId is passed as a UTF-16 string by the
            // generated marshalling.
            var hresult = AuthenticatorGetAssertion(hwnd, rpId, in clientData, in options, out var assertionHandle);
            // Disposal runs on every return path. After a failure the handle is zero, which counts
            // as invalid, so FreeAssertion is not called.
            using (assertionHandle)
            {
                // A negative HRESULT means failure; any non-negative value is treated as success.
                if (hresult < 0)
                {
                    if (hresult == HRESULT_ERROR_CANCELLED || hresult == NTE_USER_CANCELLED)
                    {
                        return new PasskeyPromptResult(PasskeyPromptOutcome.Cancelled, null, null);
                    }
                    if (hresult == NTE_NOT_FOUND)
                    {
                        return new PasskeyPromptResult(PasskeyPromptOutcome.NoCredential, null, null);
                    }
                    // Failures that are neither cancellation nor a missing credential carry the
                    // text from DescribeError.
                    return new PasskeyPromptResult(PasskeyPromptOutcome.Failed, null, DescribeError(hresult));
                }

                // The native struct is read in place, and every buffer is copied out before the
                // handle is disposed, because its pointers are invalid once FreeAssertion runs.
                var assertion = Marshal.PtrToStructure<WEBAUTHN_ASSERTION>(assertionHandle.DangerousGetHandle());
                return new PasskeyPromptResult(
                    PasskeyPromptOutcome.Completed,
                    new PasskeyAssertion(
                        CopyOut(assertion.Credential.pbId, assertion.Credential.cbId),
                        CopyOut(assertion.pbAuthenticatorData, assertion.cbAuthenticatorData),
                        CopyOut(assertion.pbSignature, assertion.cbSignature),
                        CopyOut(assertion.pbUserId, assertion.cbUserId)),
                    null);
            }
        }
        finally
        {
            // The flag is cleared before the GUID buffer is freed, so a later CancelActivePrompt
            // returns early. _activeCancellationId keeps its last value.
            _promptCancellable = false;
            // This also frees the StringToHGlobalUni buffers, which FreeHGlobal releases as well.
            for (var index = 0; index < allocations.Count; index++)
            {
                Marshal.FreeHGlobal(allocations[index]);
            }
        }
    }

    // ===== Programmatic cancel =====
    //
    // WebAuthNCancelCurrentOperation cancels a SPECIFIC operation by the GUID handed in via
    // WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS.pCancellationId.

    private static Guid _activeCancellationId;
    /// <summary>
    /// Read by CancelActivePrompt on any thread and written by the prompt thread; volatile keeps
    /// its reads and writes ordered with the GUID.
    /// </summary>
    private static volatile bool _promptCancellable;

    /// <summary>
    /// Does nothing without an active cancellable prompt. The native HRESULT is ignored, and a
    /// missing export is swallowed.
    /// </summary>
    public static void CancelActivePrompt()
    {
        if (!_promptCancellable)
        {
            return;
        }
        try
        {
            CancelCurrentOperation(in _activeCancellationId);
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>
    /// Returns false when the native call returns a negative HRESULT or the export is absent; in
    /// that case the id is default.
    /// </summary>
    private static bool TryGetCancellationId(out Guid cancellationId)
    {
        try
        {
            return GetCancellationId(out cancellationId) >= 0;
        }
        catch (EntryPointNotFoundException)
        {
            cancellationId = default;
            return false;
        }
    }

    /// <summary>
    /// A null pointer or zero length gives an empty array rather than null, so callers never need a
    /// null check on assertion fields.
    /// </summary>
    private static byte[] CopyOut(nint ptr, uint length)
    {
        if (ptr == nint.Zero || length == 0)
        {
            return Array.Empty<byte>();
        }
        var buffer = new byte[(int)length];
        Marshal.Copy(ptr, buffer, 0, (int)length);
        return buffer;
    }

    /// <summary>
    /// X8 prints the HRESULT as eight uppercase hex digits in two's-complement form, such as
    /// 800704C7 for HRESULT_ERROR_CANCELLED, with the native name prefixed when one is returned.
    /// </summary>
    private static string DescribeError(int hr)
    {
        try
        {
            var name = Marshal.PtrToStringUni(GetErrorName(hr));
            if (!string.IsNullOrEmpty(name))
            {
                return $"{name} (0x{hr:X8})";
            }
        }
        catch (EntryPointNotFoundException)
        {
        }
        return $"0x{hr:X8}";
    }

    // ===== Unmanaged allocations, freed together when the prompt ends =====

    private static nint Alloc(int size, ref List<nint> allocations)
    {
        // The pointer is added to the list only after AllocHGlobal succeeds, so the list never
        // holds a failed allocation.
        var ptr = Marshal.AllocHGlobal(size);
        allocations.Add(ptr);
        return ptr;
    }

    private static nint AllocCopy(byte[] bytes, ref List<nint> allocations)
    {
        // An empty array still gets one byte, so the pointer is non-zero. The matching cb field
        // stays 0, and no bytes are copied.
        var ptr = Alloc(bytes.Length == 0 ? 1 : bytes.Length, ref allocations);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }

    private static nint AllocUtf16(string value, ref List<nint> allocations)
    {
        // StringToHGlobalUni adds a terminating null, which the LPCWSTR fields need.
        var ptr = Marshal.StringToHGlobalUni(value);
        allocations.Add(ptr);
        return ptr;
    }

    // ===== Native interop =====

    [DllImport("webauthn.dll", EntryPoint = "WebAuthNGetApiVersionNumber", SetLastError = false, ExactSpelling = true)]
    private static extern uint GetApiVersionNumber();

    /// <summary>
    /// The struct arguments are passed by reference, so their field layout must match the native
    /// header exactly.
    /// </summary>
    [LibraryImport("webauthn.dll", EntryPoint = "WebAuthNAuthenticatorGetAssertion", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int AuthenticatorGetAssertion(
        nint hWnd,
        string rpId,
        in WEBAUTHN_CLIENT_DATA clientData,
        in WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS options,
        out AssertionSafeHandle assertion);

    /// <summary>
    /// Called only from AssertionSafeHandle.ReleaseHandle, which ties freeing the native assertion
    /// to disposal of the handle.
    /// </summary>
    [DllImport("webauthn.dll", EntryPoint = "WebAuthNFreeAssertion", SetLastError = false, ExactSpelling = true)]
    private static extern void FreeAssertion(nint assertion);

    [DllImport("webauthn.dll", EntryPoint = "WebAuthNGetErrorName", SetLastError = false, ExactSpelling = true)]
    private static extern nint GetErrorName(int hr);

    /// <summary>
    /// The GUID written here is what CancelCurrentOperation must receive later to stop this prompt.
    /// </summary>
    [LibraryImport("webauthn.dll", EntryPoint = "WebAuthNGetCancellationId")]
    private static partial int GetCancellationId(out Guid cancellationId);

    [LibraryImport("webauthn.dll", EntryPoint = "WebAuthNCancelCurrentOperation")]
    private static partial int CancelCurrentOperation(in Guid cancellationId);

    // ===== Struct layouts mirrored from Windows SDK webauthn.h =====

    internal struct WEBAUTHN_CLIENT_DATA
    {
        public uint dwVersion;
        public uint cbClientDataJSON;
        public nint pbClientDataJSON;
        public nint pwszHashAlgId; // LPCWSTR
    }

    internal struct WEBAUTHN_CREDENTIAL
    {
        public uint dwVersion;
        public uint cbId;
        public nint pbId;
        public nint pwszCredentialType; // LPCWSTR
    }

    internal struct WEBAUTHN_CREDENTIALS
    {
        public uint cCredentials;
        public nint pCredentials; // PWEBAUTHN_CREDENTIAL*  (pre-v4 path only)
    }

    internal struct WEBAUTHN_CREDENTIAL_EX
    {
        public uint dwVersion;
        public uint cbId;
        public nint pbId;
        public nint pwszCredentialType; // LPCWSTR
        public uint dwTransports; // WEBAUTHN_CTAP_TRANSPORT_* bits; 0 = not specified
    }

    internal struct WEBAUTHN_CREDENTIAL_LIST
    {
        public uint cCredentials;
        public nint ppCredentials; // PWEBAUTHN_CREDENTIAL_EX* array
    }

    /// <summary>
    /// Field order and types mirror the native options struct in full; fields beyond those set in
    /// PromptForAssertion stay zero.
    /// </summary>
    internal struct WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS
    {
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public WEBAUTHN_CREDENTIALS CredentialList;
        public WEBAUTHN_EXTENSIONS Extensions;
        public uint dwAuthenticatorAttachment;
        public uint dwUserVerificationRequirement;
        public uint dwFlags;
        public nint pwszU2fAppId;
        public nint pbU2fAppId;
        public nint pCancellationId; // GUID*
        public nint pAllowCredentialList; // PWEBAUTHN_CREDENTIAL_LIST
        public uint dwCredLargeBlobOperation;
        public uint cbCredLargeBlob;
        public nint pbCredLargeBlob;
        public nint pHmacSecretSaltValues;
        public int bBrowserInPrivateMode;
        public nint pLinkedDevice;
        public int bAutoFill;
        public uint cbJsonExt;
        public nint pbJsonExt;
        public uint cCredentialHints;
        public nint ppwszCredentialHints;
        public nint pwszRemoteWebOrigin;
        public uint cbPublicKeyCredentialRequestOptionsJSON;
        public nint pbPublicKeyCredentialRequestOptionsJSON;
        public uint cbAuthenticatorId;
        public nint pbAuthenticatorId;
    }

    internal struct WEBAUTHN_EXTENSIONS
    {
        public uint cExtensions;
        public nint pExtensions;
    }

    /// <summary>
    /// This struct is only read from the native pointer and never allocated by managed code.
    /// </summary>
    internal struct WEBAUTHN_ASSERTION
    {
        public uint dwVersion;
        public uint cbAuthenticatorData;
        public nint pbAuthenticatorData;
        public uint cbSignature;
        public nint pbSignature;
        public WEBAUTHN_CREDENTIAL Credential;
        public uint cbUserId;
        public nint pbUserId;
    }

    /// <summary>
    /// Owns the assertion pointer returned by the native call. Zero and -1 count as invalid, so
    /// ReleaseHandle runs only for a real assertion.
    /// </summary>
    private sealed class AssertionSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public AssertionSafeHandle() : base(ownsHandle: true) { }

        /// <summary>
        /// Returning true reports a successful release; FreeAssertion has no status to check.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            FreeAssertion(handle);
            return true;
        }
    }
}
