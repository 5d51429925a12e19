/*
 * Seals a login and password with Windows DPAPI under the current user, and reads the password
 * back only when the stored login matches.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelteMex
{
    public static class Credentials
    {
        // CurrentUser protection is intentionally bound to this Windows account.
        public static string Protect(string login,string password)
        {
            // The two parts are joined by a newline and Read splits on the first one, so the
            // password may contain newlines but the login must not.
            byte[] raw=Encoding.UTF8.GetBytes(login+"\n"+password);
            try { return Convert.ToBase64String(ProtectedData.Protect(raw,null,DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(raw,0,raw.Length); }
        }
        public static string Read(string login,string encrypted)
        {
            byte[] raw=ProtectedData.Unprotect(Convert.FromBase64String(encrypted),null,DataProtectionScope.CurrentUser);
            try {
                string[] parts=Encoding.UTF8.GetString(raw).Split(new[]{'\n'},2);
                // The login check ignores case; a mismatch throws CryptographicException, the same
                // exception type a failed decryption gives.
                if(parts.Length!=2||!parts[0].Equals(login,StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Профиль не соответствует логину.");
                return parts[1];
            } finally { Array.Clear(raw,0,raw.Length); }
        }
    }
}
