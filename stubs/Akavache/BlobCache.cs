// Working replacement of Akavache (stubs/Akavache): the shared scheduler, the encryption provider
// registered through Splat, and the blob cache interfaces that part 001 calls.
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Security.Cryptography;
using Splat;

namespace Akavache
{
    public static class BlobCache
    {
        private static readonly object _lock = new object();
        private static bool _isInitialized;
        private static IScheduler _taskpoolScheduler;

        /// <summary>Scheduler the caches run their work on.</summary>
        public static IScheduler TaskpoolScheduler
        {
            get => _taskpoolScheduler ?? TaskPoolScheduler.Default;
            set => _taskpoolScheduler = value;
        }

        /// <summary>
        /// Registers the default <see cref="IEncryptionProvider"/> in Splat's locator, now and again
        /// whenever the locator is replaced.
        /// </summary>
        public static void EnsureInitialized()
        {
            lock (_lock)
            {
                if (_isInitialized) { return; }
                _isInitialized = true;
            }

            Locator.RegisterResolverCallbackChanged(() => Locator.CurrentMutable?.Register(() => new EncryptionProvider(), typeof(IEncryptionProvider)));
        }
    }

    public interface IEncryptionProvider
    {
        IObservable<byte[]> EncryptBlock(byte[] block);
        IObservable<byte[]> DecryptBlock(byte[] block);
    }

    public interface IBlobCache : IDisposable
    {
        /// <summary>Completes once the cache has shut down and released its file.</summary>
        IObservable<Unit> Shutdown { get; }

        /// <summary>When set, dates read back are given this kind.</summary>
        DateTimeKind? ForcedDateTimeKind { get; set; }

        /// <summary>Fails with <see cref="System.Collections.Generic.KeyNotFoundException"/> for a missing or expired key.</summary>
        IObservable<T> GetObject<T>(string key);

        IObservable<Unit> InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null);

        IObservable<Unit> Invalidate(string key);
    }

    public interface ISecureBlobCache : IBlobCache
    {
    }

    /// <summary>
    /// AES-256 with a random IV per block. The key is random, made once per user and kept in the
    /// user's local application data folder, so data encrypted by one user cannot be read elsewhere.
    /// </summary>
    public sealed class EncryptionProvider : IEncryptionProvider
    {
        private static readonly Lazy<byte[]> _key = new Lazy<byte[]>(LoadOrCreateKey);

        public IObservable<byte[]> EncryptBlock(byte[] block) => Observable.Return(Transform(block, true));

        public IObservable<byte[]> DecryptBlock(byte[] block) => Observable.Return(Transform(block, false));

        private static byte[] Transform(byte[] block, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key.Value;
                if (encrypt)
                {
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        var cipher = encryptor.TransformFinalBlock(block, 0, block.Length);
                        var result = new byte[aes.IV.Length + cipher.Length];
                        aes.IV.CopyTo(result, 0);
                        cipher.CopyTo(result, aes.IV.Length);
                        return result;
                    }
                }

                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(block, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(block, iv.Length, block.Length - iv.Length);
                }
            }
        }

        private static byte[] LoadOrCreateKey()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Akavache");
            var path = Path.Combine(folder, "encryption.key");
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }

            Directory.CreateDirectory(folder);
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }

            File.WriteAllBytes(path, key);
            return key;
        }
    }
}
