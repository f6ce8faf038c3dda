/*
 * Checks the Cryptograph against real files in a temporary folder: a round trip restores the plain
 * bytes, progress comes once per block, and failures end with an Exception event and leave no
 * target. Each test drives a fresh instance through Proceed, which records every event as text in
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FileEncryptor;
using Xunit;

namespace FileEncryptor.Tests
{
    public class CryptographTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, and Dispose
        /// deletes it with every file written.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("cryptograph").FullName;
        private readonly byte[] _key = Encoding.ASCII.GetBytes("0123456789abcdef");

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name);
        }

        private string WritePlain(int length)
        {
            string file = PathOf("plain.bin");
            // Byte i holds i*7 wrapped to a byte, so the content varies; byte 40, for example, is
            // 280 mod 256 = 24.
            File.WriteAllBytes(file, Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray());
            return file;
        }

        // Runs the Cryptograph as a caller does and returns what its events said.
        private List<string> Proceed(Cryptograph.OperationType operation, byte[] key, string from, string to, int block = 1024)
        {
            List<string> events = new List<string>();
            Cryptograph crypto = new Cryptograph();
            crypto.Operation = operation;
            crypto.Key = key;
            crypto.FileFrom = from;
            crypto.FileTo = to;
            crypto.BlockSize = block;
            crypto.ProgressChanged += percent => events.Add(percent.ToString());
            crypto.Completed += () => events.Add("Completed");
            crypto.Exception += message => events.Add("Exception: " + message);
            crypto.ProceedFile();
            return events;
        }

        [Fact]
        public void EncryptThenDecryptGivesThePlainBytesBack()
        {
            string plain = WritePlain(3000);
            List<string> encrypting = Proceed(Cryptograph.OperationType.Encrypt, _key, plain, PathOf("plain.enc"));
            List<string> decrypting = Proceed(Cryptograph.OperationType.Decrypt, _key, PathOf("plain.enc"), PathOf("plain.dec"));

            byte[] encrypted = File.ReadAllBytes(PathOf("plain.enc"));
            // Encrypting 3000 bytes yields 8 bytes more, and decryption must reverse that exactly.
            Assert.Equal(3008, encrypted.Length);
            // Only the first 3000 bytes are compared, so the length difference cannot make this
            // pass by itself.
            Assert.NotEqual(File.ReadAllBytes(plain), encrypted.Take(3000).ToArray());
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(PathOf("plain.dec")));
            Assert.Equal("Completed", encrypting.Last());
            Assert.Equal("Completed", decrypting.Last());
            Assert.DoesNotContain(encrypting.Concat(decrypting), e => e.StartsWith("Exception"));
        }

        [Fact]
        public void ProgressIsReportedForEachBlock()
        {
            string plain = WritePlain(4000);
            List<string> events = Proceed(Cryptograph.OperationType.Encrypt, _key, plain, PathOf("plain.enc"), 1000);

            // 4000 bytes in blocks of 1000 give progress 1000/4000 = 25, then 50, 75 and 100, with
            // Completed last.
            Assert.Equal(new[] { "25", "50", "75", "100", "Completed" }, events);
        }

        [Fact]
        public void FailuresRaiseExceptionAndLeaveNoTarget()
        {
            string plain = WritePlain(3000);
            Proceed(Cryptograph.OperationType.Encrypt, _key, plain, PathOf("plain.enc"));
            byte[] otherKey = Encoding.ASCII.GetBytes("fedcba9876543210");

            // A missing source, a wrong key and a five-byte key must each fail.
            List<string>[] failures =
            {
                Proceed(Cryptograph.OperationType.Encrypt, _key, PathOf("missing.bin"), PathOf("missing.enc")),
                Proceed(Cryptograph.OperationType.Decrypt, otherKey, PathOf("plain.enc"), PathOf("wrong.dec")),
                Proceed(Cryptograph.OperationType.Encrypt, new byte[5], plain, PathOf("short.enc")),
            };

            foreach (List<string> events in failures)
            {
                // The last event must be an Exception with a non-empty message, and Completed must
                // not appear.
                Assert.Matches("^Exception: .+", events.Last());
                Assert.DoesNotContain("Completed", events);
            }
            // No target may remain after any failure.
            Assert.False(File.Exists(PathOf("missing.enc")));
            Assert.False(File.Exists(PathOf("wrong.dec")));
            Assert.False(File.Exists(PathOf("short.enc")));
        }
    }
}
