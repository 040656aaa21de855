/*
 * Persists player settings as a JSON file with a sibling backup, and serializes every
 * read-modify-write across threads and processes. Load and Update both run inside WithLock, which
 * holds a named mutex and then a byte-range lock on a lock file. Inside the lock, ReadBest prefers
 * the primary file, then the backup, then fresh defaults. Writes go through a temporary file
 * swapped in with File.Replace, so the previous good primary becomes the backup. The recent-file
 * and resume helpers normalize the path and delegate to Update, and non-fatal failures are
 * reported through LastError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenneLia {
    public sealed class SettingsStore {
        private const int LockTimeoutMilliseconds = 5000;
        /// <summary>
        /// A 2 MiB cap (2,097,152 bytes) shared by TryRead's length check and the serializer's
        /// MaxJsonLength; larger files count as invalid.
        /// </summary>
        private const int MaximumSettingsBytes = 2 * 1024 * 1024;
        private readonly string mutexName;
        private readonly string backupPath;
        private readonly string lockPath;
        public string DirectoryPath { get; private set; }
        public string FilePath { get; private set; }
        public string LastError { get; private set; }

        public SettingsStore(string directory = null) {
            DirectoryPath = Path.GetFullPath(directory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenneLia"));
            FilePath = Path.Combine(DirectoryPath, "settings.json");
            backupPath = FilePath + ".bak";
            lockPath = Path.Combine(DirectoryPath, "settings.lock");
            // The mutex name comes from a SHA-256 of the full path, upper-cased with trailing
            // separators trimmed, so stores differing only in case or a trailing slash share one
            // lock and different folders do not.
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    DirectoryPath.TrimEnd(Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar).ToUpperInvariant()));
                mutexName = "Local\\ZenneLia.Settings." + BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public PlayerSettings Load() {
            LastError = null;
            try {
                return WithLock(() => {
                    bool primaryValid;
                    bool backupValid;
                    PlayerSettings result = ReadBest(out primaryValid, out backupValid);
                    // Rewrites when the primary is unreadable but there is something to restore or
                    // replace (a damaged primary or a good backup), or when TryRead applied the
                    // repeat migration; a missing primary with no valid backup leaves the disk
                    // untouched.
                    if ((!primaryValid && (File.Exists(FilePath) || backupValid))
                            || result.RepeatDefaultMigrated) {
                        if (!primaryValid) PreserveCorruptFile();
                        WriteAtomic(result, primaryValid, backupValid);
                        // Reset on the returned object once the migration has been written.
                        result.RepeatDefaultMigrated = false;
                    }
                    return result;
                });
            } catch (Exception ex) {
                if (IsFatal(ex)) throw;
                LastError = "設定を読み込めませんでした: " + ex.Message;
                PlayerSettings settings;
                if (TryRead(FilePath, out settings) || TryRead(backupPath, out settings)) return settings;
                return new PlayerSettings();
            }
        }

        /// <summary>
        /// Read-modify-write under the lock: the callback edits the best available copy, Validate
        /// normalizes it, and it is written. Exceptions from the callback also end in false with
        /// LastError set.
        /// </summary>
        public bool Update(Action<PlayerSettings> update) {
            if (update == null) throw new ArgumentNullException("update");
            LastError = null;
            try {
                return WithLock(() => {
                    bool primaryValid;
                    bool backupValid;
                    PlayerSettings settings = ReadBest(out primaryValid, out backupValid);
                    update(settings);
                    settings.Validate();
                    if (!primaryValid) PreserveCorruptFile();
                    WriteAtomic(settings, primaryValid, backupValid);
                    return true;
                });
            } catch (Exception ex) {
                if (IsFatal(ex)) throw;
                LastError = "設定を保存できませんでした: " + ex.Message;
                return false;
            }
        }

        public bool AddRecent(string path) {
            string normalized = FileTypes.NormalizePath(path);
            if (normalized.Length == 0) return InvalidPath();
            return Update(settings => {
                // Removing every case-insensitive match before inserting at index 0 keeps the list
                // free of duplicates with the newest entry first.
                settings.RecentFiles.RemoveAll(value => SamePath(value, normalized));
                settings.RecentFiles.Insert(0, normalized);
            });
        }

        public bool RemoveRecent(string path) {
            string normalized = FileTypes.NormalizePath(path);
            if (normalized.Length == 0) return InvalidPath();
            return Update(settings => {
                settings.RecentFiles.RemoveAll(value => SamePath(value, normalized));
            });
        }

        public bool RemoveResume(string path) {
            string normalized = FileTypes.NormalizePath(path);
            if (normalized.Length == 0) return InvalidPath();
            return Update(settings => {
                settings.ResumeEntries.RemoveAll(entry => SamePath(entry.Path, normalized));
            });
        }

        public bool SaveResume(string path, double position, double duration) {
            LastError = null;
            string normalized = FileTypes.NormalizePath(path);
            if (normalized.Length == 0) return InvalidPath();
            // Non-finite or out-of-range values are ignored and reported as success, leaving
            // stored entries unchanged.
            if (!PlayerTime.IsFinite(position) || !PlayerTime.IsFinite(duration)
                    || position < 0.0 || duration <= 0.0) return true;
            // The tail window is 2% of the duration clamped to 2–10 seconds: 60 s gives max(2,
            // 1.2) = 2, 300 s gives 6, 3600 s gives 10. Positions under 5 s or inside the tail
            // clear the entry instead of saving one.
            double safeTail = Math.Min(10.0, Math.Max(2.0, duration * 0.02));
            bool discard = position < 5.0 || position >= duration - safeTail;
            long length = 0L;
            long modified = 0L;
            // File length and last-write ticks are stored so TryGetResume can detect a changed
            // file; if they cannot be read, the entry is cleared instead.
            if (!discard && !TryMetadata(normalized, out length, out modified)) discard = true;
            return Update(settings => {
                // With resume disabled nothing is removed or added, yet Update still rewrites the
                // file and returns true.
                if (!settings.ResumeEnabled) return;
                settings.ResumeEntries.RemoveAll(entry => SamePath(entry.Path, normalized));
                if (discard) return;
                settings.ResumeEntries.Insert(0, new ResumeEntry {
                    Path = normalized,
                    Position = position,
                    UpdatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    FileLength = length,
                    LastWriteTicks = modified
                });
            });
        }

        /// <summary>
        /// Loads the settings and later calls RemoveResume, each under its own lock acquisition, so
        /// the lookup and the removal are separate transactions.
        /// </summary>
        public bool TryGetResume(string path, out double position) {
            position = 0.0;
            string normalized = FileTypes.NormalizePath(path);
            if (normalized.Length == 0) return false;
            PlayerSettings settings = Load();
            if (!settings.ResumeEnabled) return false;
            ResumeEntry entry = settings.ResumeEntries.Find(
                value => SamePath(value.Path, normalized));
            if (entry == null) return false;
            long length;
            long modified;
            // A missing file, a changed size or write time, or a position under 5 seconds
            // invalidates the entry, and it is deleted so later lookups skip the check.
            if (!TryMetadata(normalized, out length, out modified)
                    || entry.FileLength != length || entry.LastWriteTicks != modified
                    || entry.Position < 5.0) {
                RemoveResume(normalized);
                return false;
            }
            position = entry.Position;
            return true;
        }

        /// <summary>
        /// The mutex is scoped to the session by its Local prefix; the byte-range lock on the lock
        /// file also excludes processes outside that session.
        /// </summary>
        private T WithLock<T>(Func<T> action) {
            // Created first because the lock file lives in this directory.
            Directory.CreateDirectory(DirectoryPath);
            using (Mutex mutex = new Mutex(false, mutexName)) {
                bool ownsMutex = false;
                try {
                    try { ownsMutex = mutex.WaitOne(LockTimeoutMilliseconds); }
                    catch (AbandonedMutexException) { ownsMutex = true; }
                    // Load and Update turn this into LastError.
                    if (!ownsMutex) throw new IOException("他のウィンドウによる設定保存が完了しませんでした。");
                    using (FileStream lockFile = new FileStream(lockPath, FileMode.OpenOrCreate,
                            FileAccess.ReadWrite, FileShare.ReadWrite)) {
                        bool processLockHeld = false;
                        Stopwatch wait = Stopwatch.StartNew();
                        try {
                            // Polls every 25 ms until the stopwatch reaches 5 s, then rethrows the
                            // last IOException; with the mutex wait, a call can block about 10 s
                            // in all.
                            while (!processLockHeld) {
                                try { lockFile.Lock(0, 1); processLockHeld = true; }
                                catch (IOException) {
                                    if (wait.ElapsedMilliseconds >= LockTimeoutMilliseconds) throw;
                                    Thread.Sleep(25);
                                }
                            }
                            return action();
                        } finally {
                            // Unlocks only if acquired, before the stream closes and the mutex is
                            // released, in reverse order of acquisition.
                            if (processLockHeld) lockFile.Unlock(0, 1);
                        }
                    }
                } finally {
                    if (ownsMutex) mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Reads both files every time so callers know which copies are valid when deciding how to
        /// write.
        /// </summary>
        private PlayerSettings ReadBest(out bool primaryValid, out bool backupValid) {
            PlayerSettings primary;
            primaryValid = TryRead(FilePath, out primary);
            PlayerSettings backup;
            backupValid = TryRead(backupPath, out backup);
            return primaryValid ? primary : (backupValid ? backup : new PlayerSettings());
        }

        /// <summary>
        /// Rejects missing, empty, oversized or non-object text before parsing. It then parses
        /// twice: once as a raw dictionary to learn which keys were actually stored, and once into
        /// the typed settings.
        /// </summary>
        private static bool TryRead(string path, out PlayerSettings settings) {
            settings = null;
            try {
                if (!File.Exists(path)) return false;
                FileInfo info = new FileInfo(path);
                if (info.Length == 0 || info.Length > MaximumSettingsBytes) return false;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                if (!raw.TrimStart().StartsWith("{", StringComparison.Ordinal)) return false;
                JavaScriptSerializer serializer = NewSerializer();
                Dictionary<string, object> storedKeys = serializer.DeserializeObject(raw)
                    as Dictionary<string, object>;
                if (storedKeys == null) return false;
                settings = serializer.Deserialize<PlayerSettings>(raw);
                if (settings == null) return false;
                object modeValue;
                // Normalized only when the key was stored, together with the HardwareDecoding
                // flag.
                if (storedKeys.TryGetValue("HardwareDecoderMode", out modeValue)) {
                    settings.HardwareDecoderMode = HardwareDecodeModes.Normalize(
                        modeValue as string,
                        settings.HardwareDecoding);
                }
                // Files without FileRepeatPolicyVersion, or with a value below 1, get FileRepeat
                // forced on and version 1, and are flagged so Load persists the change once.
                if (!storedKeys.ContainsKey("FileRepeatPolicyVersion")
                        || settings.FileRepeatPolicyVersion < 1) {
                    settings.FileRepeat = true;
                    settings.FileRepeatPolicyVersion = 1;
                    settings.RepeatDefaultMigrated = true;
                }
                settings.Validate();
                return true;
            } catch (Exception ex) {
                if (IsFatal(ex)) throw;
                settings = null;
                return false;
            }
        }

        /// <summary>
        /// A valid primary is moved to the backup path by the replace. If neither copy was valid,
        /// the same data is also written as the backup. If only the backup was valid, it is left
        /// alone, so a corrupt primary never becomes the backup.
        /// </summary>
        private void WriteAtomic(PlayerSettings settings, bool backupPrevious, bool backupValid) {
            string data = NewSerializer().Serialize(settings);
            WriteAtomicFile(FilePath, data, backupPrevious ? backupPath : null);
            if (!backupPrevious && !backupValid) WriteAtomicFile(backupPath, data, null);
        }

        private static void WriteAtomicFile(string destination, string content, string backup) {
            // A unique name in the same directory keeps Replace and Move on one volume and avoids
            // collisions; CreateNew fails rather than overwrite.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so a crash leaves
                    // either the old file or the complete new one.
                    stream.Flush(true);
                }
                if (File.Exists(destination)) File.Replace(temporary, destination, backup, true);
                else File.Move(temporary, destination);
            } finally {
                // Deletes the temporary file only if the swap did not consume it; cleanup errors
                // are swallowed so they do not hide the original exception.
                try {
                    if (File.Exists(temporary)) File.Delete(temporary);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        }

        private void PreserveCorruptFile() {
            if (!File.Exists(FilePath)) return;
            try {
                // Copies rather than moves and overwrites any earlier corrupt copy; failures are
                // ignored because preservation is best-effort.
                File.Copy(FilePath, Path.Combine(DirectoryPath, "settings.corrupt.json"), true);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        private static JavaScriptSerializer NewSerializer() {
            return new JavaScriptSerializer {
                MaxJsonLength = MaximumSettingsBytes,
                RecursionLimit = 32
            };
        }

        /// <summary>
        /// Returns false with zeros when the file is missing or cannot be accessed.
        /// </summary>
        private static bool TryMetadata(string path, out long length, out long lastWrite) {
            length = 0L;
            lastWrite = 0L;
            try {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) return false;
                length = info.Length;
                lastWrite = info.LastWriteTimeUtc.Ticks;
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (System.Security.SecurityException) {
                return false;
            }
        }

        private bool InvalidPath() {
            LastError = "ファイルのパスが正しくありません。";
            return false;
        }

        private static bool SamePath(string first, string second) {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These exceptions are rethrown by every catch block that calls this check instead of
        /// being turned into LastError.
        /// </summary>
        private static bool IsFatal(Exception error) {
            return error is OutOfMemoryException || error is StackOverflowException
                || error is ThreadAbortException;
        }
    }
}
