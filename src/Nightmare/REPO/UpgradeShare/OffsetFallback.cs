/*
 * Loads per-save stat offsets from a JSON file in the BepInEx config folder and answers offset
 * lookups for them. Load takes a save name, finds the JSON file named by the hash of that name and
 * the matching .es3 save file, then keeps the stat list of the newest revision whose recorded
 * SHA-256 equals the current save file's hash. Try then looks up an offset in that list. Load has
 * to run before Try, and Try finds nothing until Load has kept a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Nightmare.REPO.Localization;

namespace Nightmare.REPO.UpgradeShare
{
    internal sealed class OffsetFallback
    {
        private List<Entry> entries = new List<Entry>();

        internal void Load(string save)
        {
            // Clearing first means every early return or thrown exception below leaves an empty
            // list, not entries from an earlier save.
            entries.Clear();
            // A name that contains any directory part fails this check, so both paths built below
            // stay inside their folders.
            if (string.IsNullOrEmpty(save) || Path.GetFileName(save) != save)
                return;
            string directory = Path.Combine(BepInEx.Paths.ConfigPath, "NM_Host_Tools_REPO", "Spielstaende");
            // The file name is 64 lowercase hex characters, the SHA-256 of the UTF-8 save name.
            string path = Path.Combine(directory, Hash(Encoding.UTF8.GetBytes(save)) + ".json");
            string data = Path.Combine(UnityEngine.Application.persistentDataPath, "saves", save, save + ".es3");
            // If either file is missing, the result is an empty list with no error.
            if (!File.Exists(path) || !File.Exists(data))
                return;
            using (FileStream stream = File.OpenRead(path))
            {
                Document document = (Document)new DataContractJsonSerializer(typeof(Document)).ReadObject(stream);
                // A null document, any format other than 1, or a save id that differs from the
                // requested name is reported as invalid data.
                if (document == null || document.Format != 1 || document.SaveId != save)
                    throw new InvalidDataException(L.T("Ungültige alte Offset-Datei."));
                string hash;
                using (SHA256 sha = SHA256.Create())
                using (FileStream saveFile = File.OpenRead(data)) hash = Hex(sha.ComputeHash(saveFile));
                // When several revisions match, the last one in the list wins. When none match,
                // the result is an empty list.
                entries = document.Revisions.LastOrDefault(r => r.SaveSha256 == hash)?.Stats ?? new List<Entry>();
            }
        }

        internal bool Try(string id, string key, int actual, out int offset)
        {
            // All three fields must match, so an offset applies only while the player's stat still
            // has the value recorded at save time. Among duplicates the last one wins.
            Entry match = entries.LastOrDefault(e => e.SteamId == id && e.Stat == key && e.ActualAtSave == actual);
            offset = match != null ? match.Offset : 0;
            return match != null;
        }

        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }
        private static string Hex(byte[] bytes)
        {
            // BitConverter gives "AB-CD"; removing the dashes and lowercasing yields "abcd", two
            // characters per byte.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// JSON root document. Load accepts only Format 1 with a SaveId equal to the requested save
        /// name.
        /// </summary>
        [DataContract]
        private sealed class Document
        {
            [DataMember] public int Format;
            [DataMember] public string SaveId = "";
            [DataMember] public List<Revision> Revisions = new List<Revision>();
        }
        [DataContract]
        private sealed class Revision
        {
            [DataMember] public string SaveSha256 = "";
            [DataMember] public List<Entry> Stats = new List<Entry>();
        }
        [DataContract]
        private sealed class Entry
        {
            [DataMember] public string SteamId = "";
            [DataMember] public string Stat = "";
            [DataMember] public int ActualAtSave;
            [DataMember] public int Offset;
        }
    }
}
