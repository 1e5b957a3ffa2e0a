/*
 * Encrypts and decrypts bytes with Windows DPAPI in the current-user scope plus fixed app entropy;
 * unprotecting data from another user or made with other entropy throws CryptographicException.
 */
using System.Security.Cryptography;

using QuameRex.Core;

namespace QuameRex.App.Services;

/// <summary>DPAPI (CurrentUser — no key handling) behind the cross-platform secret seam.</summary>
public sealed class DpapiProtector : ISecretProtector
{
    // Application-specific entropy: a file planted by another app decrypts to garbage.
    private static readonly byte[] Entropy = "QuameRex.mobile-sync"u8.ToArray();

    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
