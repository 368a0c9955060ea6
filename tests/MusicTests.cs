/*
 * Checks that a sound file in the Music folder beside the plugin, or a synthesized track when none
 * fits, is registered as a looping entry in MusicMan, and that a dedicated AudioSource plays it
 * near the boss and stops it far away. Wav writes silent PCM files of a given length, and Start
 * creates the Game with those files in place, runs a check while the Game is alive, then empties
 * the folder. Track and BossSource look up the registered entry and the player object.
 */
using System;
using System.IO;
using System.Linq;
using BangBangMod;
using UnityEngine;
using Xunit;

namespace BangBangTests
{
    public class MusicTests
    {
        /// <summary>
        /// Shared by every test here, which is why Start deletes all files in it afterwards.
        /// </summary>
        private static readonly string Dir = Path.Combine(Path.GetDirectoryName(typeof(BangBangPlugin).Assembly.Location), "Music");

        private static void Wav(string name, float seconds)
        {
            // 8000 samples a second at two bytes each: 3 seconds gives 24000 samples and n = 48000
            // bytes.
            int n = (int)(8000 * seconds) * 2;
            using var w = new BinaryWriter(File.Create(Path.Combine(Dir, name)));
            // The RIFF size counts everything after itself, 36 header bytes plus the data, so
            // three seconds gives 48036.
            w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8); w.Write(16);
            // PCM, mono, 8000 Hz, 16000 bytes a second, 2-byte blocks and 16-bit samples, which
            // matches n above.
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(n); w.Write(new byte[n]);
        }

        // Starts the game with these files in Music/, then empties it; returns what the start printed.
        private static string Start(string config, Action<Game> check, params (string name, float seconds)[] files)
        {
            Directory.CreateDirectory(Dir);
            try
            {
                // The files must exist before the Game is built, because the choice of track is
                // made and logged during start.
                foreach (var (name, seconds) in files) Wav(name, seconds);
                using var game = new Game(config);
                check?.Invoke(game);
                return game.Output.ToString();
            }
            finally
            {
                foreach (string f in Directory.GetFiles(Dir)) File.Delete(f);
            }
        }

        /// <summary>
        /// Single throws on zero entries or on two entries with the track name, so every use also
        /// checks that there is exactly one.
        /// </summary>
        private static MusicMan.NamedMusic Track() => MusicMan.instance.m_music.Single(m => m.m_name == WildHuntMusicController.MusicTrackName);

        private static AudioSource BossSource() => EngineLoop.GameObjects.First(g => g.name == "WildHunt_DarkSoulsMusicPlayer").GetComponent<AudioSource>();

        [Fact]
        public void FileInMusicFolderIsLoadedIntoTheGamesMusic()
        {
            string output = Start(null, game =>
            {
                var track = Track();
                Assert.Same(WildHuntAssets.VordtBossMusicClip, track.m_clips.Single());
                Assert.Equal(3f, track.m_clips[0].length, 3);
                Assert.Equal(0.8f, track.m_volume);
                Assert.True(track.m_loop);
            }, ("theme.wav", 3f));
            Assert.Contains("[WildHuntMusic] Loaded Dark Souls boss soundtrack 'theme.wav' (3.0 sec)!", output);
        }

        [Fact]
        public void MusicPlaysNearTheBossAndStopsFarAway()
        {
            using var game = new Game();
            string near = game.Run("play", "wildhunt", "wait 3");
            AudioSource boss = BossSource(), vanilla = MusicMan.instance.GetComponent<AudioSource>();
            // With no file in Music the synthesized clip plays; it starts at volume 0.00 and has
            // reached 0.8 after the wait.
            Assert.Contains("play 'Music_WildHunt_Fallback' on WildHunt_DarkSoulsMusicPlayer volume 0.00", near);
            Assert.True(boss.isPlaying);
            Assert.Same(WildHuntAssets.VordtBossMusicClip, boss.clip);
            Assert.Equal(0.8f, boss.volume, 3);
            // The game's own MusicMan source is given the same clip and the same volume.
            Assert.Same(boss.clip, vanilla.clip);
            Assert.Equal(0.8f, vanilla.volume, 3);

            string far = game.Run("goto 500 500", "wait 4");
            Assert.Contains("stop 'Music_WildHunt_Fallback' on WildHunt_DarkSoulsMusicPlayer", far);
            Assert.False(boss.isPlaying);
        }

        [Fact]
        public void CustomNameFirstThenOtherFilesBeforeVordtThenFolderFileForAMissingName()
        {
            // Priority order: the configured name beats other files, any other file beats
            // VordtBossTheme.mp3, and a configured name that does not exist falls back to a file
            // in the folder.
            Assert.Contains("soundtrack 'b.wav'", Start("CustomMusicFileName = b.wav", null, ("a.wav", 2f), ("b.wav", 2f)));
            Assert.Contains("soundtrack 'x.wav'", Start(null, null, ("VordtBossTheme.mp3", 2f), ("x.wav", 2f)));
            Assert.Contains("soundtrack 'a.wav'", Start("CustomMusicFileName = missing.wav", null, ("a.wav", 2f)));
        }

        [Fact]
        public void ClipOfOneSecondFallsBackToTheSynthesizedTrack()
        {
            // A one-second clip is rejected in favour of the synthesized track.
            string output = Start(null, game => Assert.Equal("Music_WildHunt_Fallback", Track().m_clips[0].name), ("short.wav", 1f));
            Assert.Contains("using procedural fallback", output);
        }

        [Fact]
        public void RegisteringTwiceKeepsOneEntryWithTheNewVolume()
        {
            using var game = new Game();
            BangBangPlugin.BossMusicVolume.Value = 0.3f;
            // Registering again after the volume changes must update the entry in place; Track's
            // Single would throw on a duplicate.
            WildHuntMusicController.RegisterBossMusicInMusicMan();
            Assert.Equal(0.3f, Track().m_volume);
        }

        [Fact]
        public void BossMusicDucksOtherGameMusicAndPlaysAt35PercentWhilePaused()
        {
            using var game = new Game();
            game.Run("play");
            WildHuntRaidManager.SpawnSingleWildHuntBossAt(game.Host.Player.transform.position, true);
            game.Run("wait 3");
            AudioSource vanilla = MusicMan.instance.GetComponent<AudioSource>();
            Assert.Equal("music_morning", vanilla.clip.name);
            Assert.Equal(0f, vanilla.volume, 3);
            // global:: is needed because the test project's own Game class hides the game's Game
            // type here.
            global::Game.m_paused = true;
            game.Run("wait 1");
            // 0.8 * 0.35 = 0.28 while paused.
            Assert.Equal(0.8f * 0.35f, BossSource().volume, 3);
        }
    }
}
