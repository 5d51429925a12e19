/*
 * Obtains and checks signed account rights for the launcher. Fetch encrypts the account, password
 * and a fresh random nonce with the embedded RSA public key and posts them over HTTP. It then
 * passes the reply to Verify with that account and nonce, and returns the raw reply. Verify checks
 * the envelope's RSA SHA-256 signature against the same key, parses the signed payload into
 * AccountRights and applies identity and time rules. All times are whole seconds since the Unix
 * epoch in UTC, as given by Now.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelteMex
{
    /// <summary>
    /// Signed claims about one account; issued, expires and premiumUntil are compared with
    /// Entitlements.Now, so they hold Unix seconds.
    /// </summary>
    public sealed class AccountRights
    {
        public string account, nonce;
        public bool premium, gm;
        public long issued, expires, premiumUntil;
        /// <summary>
        /// True only while premium is set and premiumUntil is strictly later than now; when
        /// premiumUntil equals Now it is already false.
        /// </summary>
        public bool ActivePremium { get { return premium && premiumUntil > Entitlements.Now; } }
    }

    public sealed class RightsEnvelope { public string payload, signature; }

    public static class Entitlements
    {
        const string PublicKey = "<RSAKeyValue><Modulus>xTf2Z8VRkF0SgPxPrqulAlwmq8Yw8EWzRnk+zj3BZ6S/4UkFngP+E1ZO03IfBSk8qp3LbmDVEPCq6fm6r81cfxV2jiU1YNrDuuODVpfMzOZSc99ILDO9EJF+t9dL9yh2jCXpBlIUNADtn+N0LPmyxSz9VAD7+Zm1EHGX7TZwIJr07QP2zJBU1iHRQdl1qkcabD0gIkaO0TUeNmD1Wvr8140iZTTiGSiR3IHZ7hTj9rELDU4yfEpArym5R5QoIUDDsouCr0VmWhoigIJgJZvBPEfYIw/W9F82OBHoQCQly0kx78pVVBN53QWGzY6ysJw9yZnjpS/FIadqJHHzreiPYSu6+3YKz3qCzx4+xPjvExDyoHdu9pS4dfPmvr6rJauIu33uLQQdmjZ0/gq6D89d3bpORvRC3BT3pcjcJFN+rBzcmseWMtG42yq7ZycFd3IH/4YQnsnh739om9pziChVOtvlZxOuwVTwTLJyX7eI2lGjymYrxnmDMaYKPMANomWx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }

        /// <summary>
        /// Throws IOException for a null envelope, a bad signature or a payload that breaks the
        /// rules, while malformed Base64 throws from Convert instead. With fresh false, only the
        /// expiry and age checks are skipped, so stored proofs keep verifying long after issue.
        /// </summary>
        public static AccountRights Verify(string envelope, string account = null, string nonce = null, bool fresh = true)
        {
            var e = Json.Deserialize<RightsEnvelope>(envelope);
            if (e == null) throw new IOException("Нет подтверждения статуса аккаунта.");
            var payload = Convert.FromBase64String(e.payload);
            var signature = Convert.FromBase64String(e.signature);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new IOException("Подпись статуса аккаунта недействительна.");
            }
            var r = Json.Deserialize<AccountRights>(Encoding.UTF8.GetString(payload));
            // The account is matched ignoring case and the nonce exactly. Example with fresh true
            // and Now 1000: issued 950 with expires 1040 passes. Issued 870 fails because 130
            // seconds have passed. Issued 1070 fails at any setting because it is more than 60
            // seconds ahead.
            bool requestedRights = r == null || string.IsNullOrEmpty(r.account)
                || r.issued > Now + 60
                || ((account != null && !string.Equals(account, r.account, StringComparison.OrdinalIgnoreCase))
                || (nonce != null && nonce != r.nonce)
                || (fresh && (r.expires < Now || r.expires - r.issued > 120 || Now - r.issued > 120)));
            if (requestedRights)
                throw new IOException("Подтверждение аккаунта устарело. Войдите заново.");
            return r;
        }

        public static string Fetch(string account, string password, CancellationToken token,
            string statusHost = null)
        {
            // The nonce ties the signed reply to this request, since Verify rejects a reply
            // carrying any other nonce.
            var nonce = Guid.NewGuid().ToString("N");
            var request = Encoding.UTF8.GetBytes(Json.Serialize(new
            { account, password, nonce, time = Now }));
            byte[] encrypted;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    // Uses OAEP padding; the whole JSON must fit in one RSA block, so very long
                    // credentials make Encrypt throw.
                    encrypted = rsa.Encrypt(request, true);
                }
            }
            finally { Array.Clear(request, 0, request.Length); }

            var req = (HttpWebRequest)WebRequest.Create(statusHost == null
                ? "http://203.0.113.7/rfo/launcher-entitlements.php"
                : new UriBuilder("http", statusHost, 80, "/rfo/launcher-entitlements.php").Uri.AbsoluteUri);
            req.Method = "POST"; req.ContentType = "text/plain"; req.AllowAutoRedirect = false;
            req.Proxy = null; req.Timeout = 10000; req.ReadWriteTimeout = 10000;
            var s = Encoding.ASCII.GetBytes(Convert.ToBase64String(encrypted));
            req.ContentLength = s.Length;
            // Cancelling aborts the request, which surfaces as a WebException; the catch then
            // rethrows it as OperationCanceledException rather than IOException.
            using (CancellationTokenRegistration cancel = token.Register(req.Abort))
            {
                try
                {
                    using (var input = req.GetRequestStream()) input.Write(s, 0, s.Length);
                    using (var response = req.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var body = reader.ReadToEnd();
                        // Replies over 8192 characters are refused before parsing. Errors from
                        // Verify are not WebExceptions, so they pass the catch below unchanged.
                        if (body.Length > 8192) throw new IOException("Неверный ответ статуса.");
                        Verify(body, account, nonce, true);
                        return body;
                    }
                }
                catch (WebException)
                {
                    token.ThrowIfCancellationRequested();
                    throw new IOException("Не удалось подтвердить Premium/GM на сервере. Повторите вход позже.");
                }
            }
        }
    }
}
