/*
 * Maps string keys to string values by storing only a PBKDF2 hash of each key, derived with the
 * asset's salt. Each lookup derives the hash of the key it is given and looks that hash up in a
 * serialized dictionary, so the original keys can't be listed or enumerated, and those members
 * throw. Hash keys are compared by content, in time that does not depend on where the bytes
 * differ.
 */
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

using SerializeField = UnityEngine.SerializeField;
using HideInInspector = UnityEngine.HideInInspector;
using MileRel.Collections.Serializable;
using System;
using System.Collections.Generic;
using System.Collections;

namespace MileRel.Pelbelia.ScriptableObjects
{
    // This is NOT safe for secrets that need to be known client side (such as Steam stats or API keys):
    [CreateAssetMenu(fileName = "SecretStringStore", menuName = "Settings/SecretStringStore")]
    public class SecretStringStore : ScriptableObject, IReadOnlyDictionary<string, string>
    {
        /// <summary>
        /// Salt and derived-key lengths in bytes.
        /// </summary>
        private const int c_saltSize = 32;
        private const int c_secretSize = 64;

        [Serializable]
        private struct Hash
        {
            public byte[] bytes;

            public Hash(byte[] bytes)
            {
                this.bytes = bytes;
            }

            /// <summary>
            /// FixedTimeEquals compares the whole arrays, so equal hashes match whichever array
            /// instances hold them.
            /// </summary>
            public override readonly bool Equals(object obj)
            {
                if (obj is not Hash key)
                    return false;
                return CryptographicOperations.FixedTimeEquals(this.bytes, key.bytes);
            }

            /// <summary>
            /// Combines every byte so that arrays with equal content fall into the same dictionary
            /// bucket, which Equals needs.
            /// </summary>
            public override readonly int GetHashCode()
            {
                var hash = new HashCode();
                foreach (var b in bytes)
                    hash.Add(b);

                return hash.ToHashCode();
            }

            public static implicit operator Hash(byte[] bytes)
            {
                return new Hash(bytes);
            }
        }

        /// <summary>
        /// Must be the salt the stored hashes were made with; with any other salt no key would
        /// match.
        /// </summary>
        [SerializeField] private byte[] salt;

        [SerializeField, HideInInspector] private SerializableDictionary<Hash, string> store;

        /// <summary>
        /// Each access runs a full PBKDF2 derivation, so repeated lookups are costly.
        /// </summary>
        public string this[string key] => store[HashPassword(key)];

        public IEnumerable<string> Keys => throw new NotSupportedException();

        public IEnumerable<string> Values => store.Values;

        public int Count => store.Count;

        public bool ContainsKey(string key)
        {
            return store.ContainsKey(HashPassword(key));
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out string value)
        {
            return store.TryGetValue(HashPassword(key), out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Uses Rfc2898DeriveBytes with its default iteration count and hash, so the stored hashes
        /// hold only while those defaults stay the same.
        /// </summary>
        private byte[] HashPassword(string password)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, this.salt);
            return pbkdf2.GetBytes(c_secretSize);
        }

        private static byte[] GenerateSalt()
        {
            byte[] salt = new byte[c_saltSize];
            RandomNumberGenerator.Fill(salt);
            return salt;
        }
    }
}
