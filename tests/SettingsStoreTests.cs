/*
 * Tests for the settings store, each working in a fresh temporary directory that Dispose deletes.
 * One test writes through Update and AddRecent, then reloads with a second store to check that
 * values persist, paths are normalized and recent entries are not duplicated. The other test
 * plants a damaged settings.json and expects defaults back, with a copy of the damaged file kept
 * aside.
 */
using System;
using System.IO;
using Xunit;

namespace ZenneLia.Tests
{
    public class SettingsStoreTests : IDisposable
    {
        readonly string directory = Path.Combine(Path.GetTempPath(), "zennelia-settings-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        [Fact]
        public void SavesAndLoadsThroughNormalizedPaths()
        {
            var store = new SettingsStore(directory);
            // The trailing slash on the screenshot folder must be gone after reloading.
            Assert.True(store.Update(s => { s.Volume = 35; s.ScreenshotDirectory = directory + "/shots/"; }));
            Assert.True(store.AddRecent(directory + "/a.mp4"));
            // The surrounding spaces and quotes must be stripped from the stored path.
            Assert.True(store.AddRecent(" \"" + directory + "/b.mkv\" "));
            // Adding a.mp4 again still returns true; after reloading, a.mp4 comes first and b.mkv
            // second, with no duplicate.
            Assert.True(store.AddRecent(directory + "/a.mp4"));
            // A blank path is rejected with false and adds nothing.
            Assert.False(store.AddRecent("  "));

            PlayerSettings loaded = new SettingsStore(directory).Load();
            Assert.Equal(35, loaded.Volume);
            Assert.Equal(Path.Combine(directory, "shots"), loaded.ScreenshotDirectory);
            Assert.Equal(new[] { directory + "/a.mp4", directory + "/b.mkv" }, loaded.RecentFiles);
        }

        [Fact]
        public void DamagedFileFallsBackToDefaultsAndIsKeptAside()
        {
            Directory.CreateDirectory(directory);
            // The truncated JSON cannot be parsed.
            File.WriteAllText(Path.Combine(directory, "settings.json"), "{ \"Volume\": 12, broken");
            PlayerSettings loaded = new SettingsStore(directory).Load();
            Assert.Equal(new PlayerSettings().Volume, loaded.Volume);
            Assert.Empty(loaded.RecentFiles);
            // The damaged content is moved to settings.corrupt.json and not lost.
            Assert.Contains("broken", File.ReadAllText(Path.Combine(directory, "settings.corrupt.json")));
        }
    }
}
