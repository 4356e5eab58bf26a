/*
 * Reports whether the machine's active Steam user matches one fixed account by comparing SHA-256
 * hex digests. ActiveAccount reads a DWORD account number from the Steam ActiveProcess registry
 * key. Matches adds that number to a fixed base, hashes the decimal string of the result and
 * compares the uppercase hex to a constant.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LethalGoHome;

internal static class OwnerOnly
{
    internal static bool IsOwner() => Matches(ActiveAccount());

    internal static uint ActiveAccount()
    {
        try
        {
            uint size = 4;
            var result = RegGetValueW((IntPtr)unchecked((int)0x80000001), @"Software\Valve\Steam\ActiveProcess", "ActiveUser", 0x00000010, IntPtr.Zero, out var account, ref size);
            // A nonzero status or any exception yields 0, which Matches always rejects.
            return result == 0 ? account : 0;
        }
        catch (Exception) { return 0; }
    }

    internal static bool Matches(uint account)
    {
        if (account == 0) return false;
        const string OwnerHash = "OWNER_ACCOUNT_SHA256_PLACEHOLDER";
        using var sha = SHA256.Create();
        var steamId = (ulong)76561197960265728UL + account;
        var bytes = sha.ComputeHash(Encoding.ASCII.GetBytes(steamId.ToString()));
        return BitConverter.ToString(bytes).Replace("-", "") == OwnerHash;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegGetValueW")]
    private static extern int RegGetValueW(IntPtr key, string subKey, string value, uint flags, IntPtr type, out uint data, ref uint size);
}
