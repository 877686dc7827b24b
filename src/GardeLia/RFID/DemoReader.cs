/*
 * Simulates an RFID reader in memory. Each read returns fresh random tag IDs. Writes go into two
 * dictionaries keyed by the tag's hex ID, so stored data and alarm state last only as long as the
 * instance. IsConnected always returns true, and the sound and Protect calls do nothing.
 */
using MReaderLib.Services.Reader;

namespace GardeLia.RFID
{
    public class DemoReader : IReader
    {
        /// <summary>
        /// Keyed by Uid.AsHex(), the same key GetDm looks up; an unknown tag gives null.
        /// </summary>
        private Dictionary<string, DmInfo> _dmTags = new Dictionary<string, DmInfo>();
        /// <summary>
        /// Filled by both SetEas and ProtectWithValue, and read by GetProtect under the same hex
        /// key.
        /// </summary>
        private Dictionary<string, bool> _easTags = new Dictionary<string, bool>();
        private readonly Random _random = new Random();

        public void Dispose() { }

        public DmInfo GetDm(Uid uid)
        {
            if (!_dmTags.TryGetValue(uid.AsHex(), out DmInfo dm)) return null;
            return dm;
        }

        public bool GetProtect(Uid uid)
        {
            // A tag with no stored flag reports as protected.
            if (!_easTags.TryGetValue(uid.AsHex(), out bool isProtected)) return true;
            return isProtected;
        }

        public bool IsConnected() { return true; }

        public bool Protect(Uid uid)
        {
            return true;
        }

        public bool ProtectWithValue(Uid uid, bool value)
        {
            _easTags[uid.AsHex()] = value;
            return true;
        }

        public List<Uid> ReadAll()
        {
            // Random.Next excludes its upper bound, so each read yields one to four tags.
            var count = _random.Next(1, 5);
            var uids = new List<Uid>();
            for (int i = 0; i < count; i++) uids.Add(new Uid(GenerateTagId()));
            return uids;
        }

        public bool SetEas(Uid uid, bool isSet)
        {
            _easTags[uid.AsHex()] = isSet;
            return true;
        }

        public void SoundErr()
        {
        }

        public void SoundOk()
        {
        }

        public bool WriteDm(Uid uid, DmInfo dm)
        {
            _dmTags[uid.AsHex()] = dm;
            return true;
        }

        private string GenerateTagId()
        {
            // Twelve random bytes become a 24-character uppercase hex string once the dashes from
            // BitConverter.ToString are removed.
            var bytes = new byte[12];
            _random.NextBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
