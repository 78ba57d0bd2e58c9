/*
 * KnownHostPins holds the ssh-ed25519 host keys that a known_hosts file lists for one alias and
 * tells whether a host key offered during the SSH handshake is one of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorroLix {
    sealed class KnownHostPins {
        readonly List<byte[]> keys = new List<byte[]>();
        /// <summary>
        /// Keeps the decoded key blob of every "hosts ssh-ed25519 base64 [comment]" line whose
        /// comma-separated host list names the alias exactly. A missing file, other key types,
        /// hashed or marked lines and bad base64 add nothing, so the result may match no key.
        /// </summary>
        public static KnownHostPins Read(string path, string alias) {
            var pins = new KnownHostPins(); if (!File.Exists(path)) return pins;
            foreach (string line in File.ReadAllLines(path)) {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3 || fields[1] != "ssh-ed25519" || Array.IndexOf(fields[0].Split(','), alias) < 0) continue;
                try { pins.keys.Add(Convert.FromBase64String(fields[2])); } catch (FormatException) { }
            }
            return pins;
        }
        /// <summary>
        /// hostKey is SSH.NET's HostKeyEventArgs.HostKey: the SSH wire blob (string "ssh-ed25519",
        /// then the 32-byte key), the same bytes as the base64 field of known_hosts.
        /// </summary>
        public bool Matches(byte[] hostKey) { foreach (byte[] pin in keys) if (hostKey != null && PinCipher.Equal(pin, hostKey)) return true; return false; }
    }
}
