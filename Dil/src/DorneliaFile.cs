/*
 * Reads and writes .dornelia documents as a JSON object. The header (format marker, version,
 * generator, title, author, creation and modification times) is written in clear every time. Text,
 * RTF and comments go either at the top level or, when a password is given, into an encrypted and
 * authenticated block. Save builds the object and passes it to WriteAtomic. Read parses it back
 * into a DorneliaDoc; for encrypted files the caller must then call Decrypt, which runs Unprotect
 * and fills in the payload fields. Protect and Unprotect both use Keys and must split its 64-byte
 * output the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dornelia
{
    /// Format der .dornelia-Datei: JSON in UTF-8 ohne BOM, mit Kennung "format": "DORNELIA".
    /// Mit Passwort wird der Nutzinhalt (Text, RTF, Kommentare) in den Block
    /// "encryption" gelegt: PBKDF2-SHA256 (200 000), AES-256-CBC, HMAC-SHA256.
    internal class DorneliaDoc
    {
        /// <summary>
        /// Holds the result of Read. When Encrypted is true, Text, Rtf, Words and Comments keep
        /// their defaults until Decrypt fills them.
        /// </summary>
        public int Version = 1;
        public string Title, Author, Created, Modified, Generator;
        public string Text = "";
        public string Rtf = "";
        public int Words;
        /// <summary>
        /// Starts as an empty list, so callers can iterate it without a null check, even for an
        /// empty file.
        /// </summary>
        public List<Dictionary<string, object>> Comments = new List<Dictionary<string, object>>();
        public bool Encrypted;
        /// <summary>
        /// Set only for encrypted files. It is the raw "encryption" block that Unprotect consumes.
        /// </summary>
        public Dictionary<string, object> Encryption;
    }

    internal static class DorneliaFile
    {
        /// <summary>
        /// Used for new files only. Unprotect reads the count stored in each file and falls back to
        /// this value only if the count is missing.
        /// </summary>
        public const int Iterations = 200000;

        /// Schreibt atomar: erst eine .tmp-Datei, dann wird sie über das Ziel gelegt.
        public static void Save(string path, string rtf, string text, string created, string password, List<Dictionary<string, object>> comments = null)
        {
            // Round-trip "o" format, so the stored times keep their offset and fractional seconds.
            string now = DateTime.Now.ToString("o");
            if (string.IsNullOrEmpty(created))
                created = now;

            var top = new Dictionary<string, object>();
            top["format"] = "DORNELIA";
            top["version"] = AppInfo.FormatVersion;
            top["generator"] = AppInfo.Generator;
            // The title always follows the file name at save time. For example, a path ending in
            // Brief.dornelia stores "Brief".
            top["title"] = Path.GetFileNameWithoutExtension(path);
            top["author"] = Environment.UserName;
            top["created"] = created;
            top["modified"] = now;

            // A null or empty password selects the plain branch, so an empty string never
            // encrypts.
            if (!string.IsNullOrEmpty(password))
            {
                var content = new Dictionary<string, object>();
                content["text"] = text ?? "";
                content["rtf"] = rtf ?? "";
                if (comments != null && comments.Count > 0)
                    content["comments"] = comments;
                top["encrypted"] = true;
                // The payload is serialised compactly and encrypted as a whole. Word and character
                // counts are left out of the clear header, so they cannot reveal anything about
                // the hidden text.
                top["encryption"] = Protect(Json.Write(content, false), password);
            }
            else
            {
                // Word and character counts are stored only for plain files. Read falls back to
                // counting when "words" is absent.
                top["words"] = Util.CountWords(text);
                top["characters"] = (text ?? "").Length;
                top["text"] = text ?? "";
                top["rtf"] = rtf ?? "";
                if (comments != null && comments.Count > 0)
                    top["comments"] = comments;
            }

            // The file is always written as indented JSON, whichever branch ran.
            WriteAtomic(path, Json.Write(top, true));
        }

        /// Atomarer Schreibvorgang: erst .tmp, dann replace/copy.
        public static void WriteAtomic(string path, string content)
        {
            // The temporary file sits next to the target, so File.Replace and File.Move stay on
            // the same volume.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // If File.Replace fails, the fallback overwrites the target with a copy and then
                // removes the temporary file, so no .tmp stays behind.
                try { File.Replace(tmp, path, null); }
                catch { File.Copy(tmp, path, true); File.Delete(tmp); }
            }
            else
            {
                // There is no existing target, so a plain move is enough.
                File.Move(tmp, path);
            }
        }

        /// Liest eine .dornelia-Datei. text/rtf/words sind nur gefüllt, wenn das Dokument
        /// unverschlüsselt ist; bei Verschlüsselung muss danach Decrypt(doc, password)
        /// aufgerufen werden (Encrypted = true).
        public static DorneliaDoc Read(string path)
        {
            string raw = File.ReadAllText(path, Encoding.UTF8);
            var d = new DorneliaDoc();
            // An empty or whitespace-only file gives a default document (version 1, empty text,
            // not encrypted) instead of an error.
            if (raw.Trim().Length == 0)
                return d;

            Dictionary<string, object> top;
            try { top = Json.ParseObject(raw); }
            catch { throw new InvalidDataException(L.T("Die Datei ist keine gültige .dornelia-Datei (kein JSON).")); }
            // Valid JSON that lacks "format": "DORNELIA" is rejected as well, so other JSON files
            // are not opened as documents.
            if (top == null || Json.S(top, "format") != "DORNELIA")
                throw new InvalidDataException(L.T("Die Datei ist keine gültige .dornelia-Datei (Kennung fehlt)."));

            d.Version = Json.I(top, "version", 1);
            d.Title = Json.S(top, "title");
            d.Author = Json.S(top, "author");
            d.Created = Json.S(top, "created");
            d.Modified = Json.S(top, "modified");
            d.Generator = Json.S(top, "generator");
            // A missing "encrypted" key counts as false.
            d.Encrypted = Json.B(top, "encrypted", false);

            if (d.Encrypted)
            {
                d.Encryption = Json.Get(top, "encryption") as Dictionary<string, object>;
                if (d.Encryption == null)
                    throw new InvalidDataException(L.T("Die verschlüsselte .dornelia-Datei ist beschädigt."));
            }
            else
            {
                d.Text = Json.S(top, "text") ?? "";
                d.Rtf = Json.S(top, "rtf") ?? "";
                // The stored "words" value is trusted if present; otherwise the words are counted
                // from the text just read.
                d.Words = Json.I(top, "words", Util.CountWords(d.Text));
                d.Comments = ReadComments(top);
            }
            return d;
        }

        /// Entschlüsselt eine mit Read() geladene Datei in place.
        public static void Decrypt(DorneliaDoc v, string password)
        {
            // On a plain document this returns at once, so callers can call it after every Read.
            if (!v.Encrypted) return;
            if (string.IsNullOrEmpty(password))
                throw new CryptographicException(L.T("Passwort erforderlich."));
            // Unprotect throws before any parsing if the password or the data does not match the
            // tag.
            var c = Json.ParseObject(Unprotect(v.Encryption, password));
            v.Text = Json.S(c, "text") ?? "";
            v.Rtf = Json.S(c, "rtf") ?? "";
            // Words are always recounted here, because the encrypted payload carries no count.
            v.Words = Util.CountWords(v.Text);
            v.Comments = ReadComments(c);
        }

        public static List<Dictionary<string, object>> ReadComments(Dictionary<string, object> d)
        {
            var list = new List<Dictionary<string, object>>();
            // Entries that are not JSON objects are dropped. A missing key, or a string value,
            // yields an empty list.
            var arr = Json.Get(d, "comments") as System.Collections.IEnumerable;
            if (arr == null) return list;
            foreach (object o in arr)
            {
                var c = o as Dictionary<string, object>;
                if (c != null) list.Add(c);
            }
            return list;
        }

        // --- Kryptografie ------------------------------------------------

        private static byte[] Keys(string password, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                // A single 64-byte derivation is split: bytes 0–31 become the AES key and bytes
                // 32–63 the HMAC key.
                return kdf.GetBytes(64); // 32 Byte Schlüssel, 32 Byte MAC-Schlüssel
            }
        }

        /// <summary>
        /// Joins salt, IV and ciphertext in that order, which is the exact input the tag covers on
        /// both sides.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            using (var ms = new MemoryStream())
            {
                foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
                return ms.ToArray();
            }
        }

        private static Dictionary<string, object> Protect(string json, string password)
        {
            // A fresh random salt and IV on every save, so saving the same text with the same
            // password twice gives different output.
            var salt = new byte[16];
            var iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }
            byte[] keys = Keys(password, salt, Iterations);

            byte[] data;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keys.Take(32).ToArray();
                aes.IV = iv;
                byte[] plain = Encoding.UTF8.GetBytes(json);
                using (var enc = aes.CreateEncryptor())
                    data = enc.TransformFinalBlock(plain, 0, plain.Length);
            }

            byte[] tag;
            // Encrypt-then-MAC: the tag covers the ciphertext together with the salt and IV, so a
            // change to any of them fails verification.
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                tag = hmac.ComputeHash(Concat(salt, iv, data));

            var e = new Dictionary<string, object>();
            e["cipher"] = "AES-256-CBC";
            e["mac"] = "HMAC-SHA256";
            e["kdf"] = "PBKDF2-SHA256";
            // The count is stored so that Unprotect derives keys with the same cost even if the
            // constant changes.
            e["iterations"] = Iterations;
            e["salt"] = Convert.ToBase64String(salt);
            e["iv"] = Convert.ToBase64String(iv);
            e["data"] = Convert.ToBase64String(data);
            e["tag"] = Convert.ToBase64String(tag);
            return e;
        }

        private static string Unprotect(Dictionary<string, object> e, string password)
        {
            byte[] salt = Convert.FromBase64String(Json.S(e, "salt"));
            byte[] iv = Convert.FromBase64String(Json.S(e, "iv"));
            byte[] data = Convert.FromBase64String(Json.S(e, "data"));
            byte[] tag = Convert.FromBase64String(Json.S(e, "tag"));
            // Keys must come from the file's own salt and iteration count; without them the HMAC
            // key would differ and every check would fail.
            byte[] keys = Keys(password, salt, Json.I(e, "iterations", Iterations));

            byte[] mac;
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                mac = hmac.ComputeHash(Concat(salt, iv, data));
            // Starting from the XOR of the lengths makes tags of different lengths fail. OR-ing
            // every byte difference compares the tags without stopping at the first mismatch.
            int diff = mac.Length ^ tag.Length;
            for (int i = 0; i < Math.Min(mac.Length, tag.Length); i++)
                diff |= mac[i] ^ tag[i];
            // A wrong password and tampered data give the same message, because both only show up
            // as a tag mismatch.
            if (diff != 0)
                throw new CryptographicException(L.T("Falsches Passwort oder beschädigte Datei."));

            // Decryption runs only after the tag has been checked, so corrupt data never reaches
            // the padding removal.
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keys.Take(32).ToArray();
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
