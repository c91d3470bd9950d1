// Stands in for the cloud prompt service that PromptTemplateStore loads its templates from.
// GET /getPrompt wraps a fresh content key for the client's RSA public key; the bundle address it
// answers serves templates.json, with the other stand-ins' addresses filled in, encrypted in the
// layout the client decrypts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AIModelStudioWpf.StandIns
{
    public sealed class PromptService : StandInServer
    {
        private readonly Dictionary<string, string> _addresses;

        public PromptService(Dictionary<string, string> addresses)
        {
            _addresses = addresses;
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/getPrompt")
            {
                RSAParameters publicKey = ReadPublicKey(context.Request.Headers["X-AIP-RSA-Public-Key"] ?? "");
                byte[] contentKey = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(contentKey);
                byte[] wrapped;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(publicKey);
                    wrapped = rsa.Encrypt(contentKey, true);
                }
                byte[] plain = Encoding.UTF8.GetBytes(Templates());
                string bundleUrl = Serve("/bundle/" + Guid.NewGuid().ToString("N"), "application/octet-stream", Seal(plain, contentKey));
                WriteJson(context, 200, new Dictionary<string, object>
                {
                    { "encryptedBundleUrl", bundleUrl },
                    { "encryptedKey", Convert.ToBase64String(wrapped) },
                    { "version", Sha256(plain).Substring(0, 8) }
                });
            }
            else
                WriteJson(context, 404, new { error = "not found: " + path });
        }

        /// <summary>templates.json with each {{name}} token replaced by that stand-in's address.</summary>
        private string Templates()
        {
            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates.json"));
            foreach (var pair in _addresses) text = text.Replace("{{" + pair.Key + "}}", pair.Value);
            return text;
        }

        /// <summary>
        /// "AIPB", version byte 1, IV, big-endian ciphertext length, AES-256-CBC ciphertext, then
        /// HMAC-SHA256 of all of that under SHA256("aip-prompt-pack-v1" + key).
        /// </summary>
        public static byte[] Seal(byte[] plain, byte[] key)
        {
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.KeySize = 256;
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                output.Write(Encoding.ASCII.GetBytes("AIPB"), 0, 4);
                output.WriteByte(1);
                output.Write(aes.IV, 0, 16);
                output.Write(new[] { (byte)(cipher.Length >> 24), (byte)(cipher.Length >> 16), (byte)(cipher.Length >> 8), (byte)cipher.Length }, 0, 4);
                output.Write(cipher, 0, cipher.Length);
                byte[] label = Encoding.ASCII.GetBytes("aip-prompt-pack-v1");
                byte[] macKey;
                using (var sha = SHA256.Create())
                {
                    sha.TransformBlock(label, 0, label.Length, null, 0);
                    sha.TransformFinalBlock(key, 0, key.Length);
                    macKey = sha.Hash;
                }
                byte[] mac;
                using (var hmac = new HMACSHA256(macKey)) mac = hmac.ComputeHash(output.ToArray());
                output.Write(mac, 0, mac.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reads a PEM SubjectPublicKeyInfo whose line breaks are written as the two characters \n
        /// or left out, as a header value carries it.
        /// </summary>
        private static RSAParameters ReadPublicKey(string pem)
        {
            string body = pem.Replace("\\n", "")
                .Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Trim();
            byte[] der = Convert.FromBase64String(body);
            int pos = 0;
            DerLength(der, ref pos, 0x30);
            int algorithm = DerLength(der, ref pos, 0x30);
            pos += algorithm;
            DerLength(der, ref pos, 0x03);
            pos++;
            DerLength(der, ref pos, 0x30);
            return new RSAParameters { Modulus = DerInteger(der, ref pos), Exponent = DerInteger(der, ref pos) };
        }

        private static int DerLength(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new FormatException("unexpected DER tag at " + (pos - 1));
            int length = der[pos++];
            if (length < 0x80) return length;
            int count = length & 0x7f;
            length = 0;
            while (count-- > 0) length = (length << 8) | der[pos++];
            return length;
        }

        private static byte[] DerInteger(byte[] der, ref int pos)
        {
            int length = DerLength(der, ref pos, 0x02);
            int start = pos;
            pos += length;
            while (length > 1 && der[start] == 0) { start++; length--; }
            byte[] value = new byte[length];
            Buffer.BlockCopy(der, start, value, 0, length);
            return value;
        }
    }
}
