/*
 * Drawing, sound, assets and online play, used from the game's start: one run of the laid-out
 * game (a GOG copy) at 3840x2160 and a 200% interface, with a mod that carries a PNG (a texture
 * pack), a body sprite laid over the game's (its data), a WAV and two OGGs and the probe
 * commands of tests/ProbeMod/DrawSoundProbe.cs (R1-R5, O1, O2): late in the run it also lights,
 * marks, routes and dumps the world's drawing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Unlike the other run fixtures, this keeps its Folders in a field and deletes them in
    /// Dispose, after every test of the class has run.
    /// </summary>
    public sealed class DrawSoundRun : IDisposable
    {
        readonly Folders f = new Folders(true);
        public readonly string Output, Log, Trace;

        public DrawSoundRun()
        {
            var mod = Path.Combine(f.Mods, "drawsound");
            f.Mod("drawsound", "{\"id\": \"drawsound\", \"works\": \"0.0.1\", \"entry\": \"DrawSoundProbe.Start\"}");
            File.Copy(f.ProbeMod, Path.Combine(mod, "ProbeMod.dll"));
            // Both songs are copies of the game's theme.ogg under other names; the log asserts
            // tell them apart only by file name.
            foreach (var song in new[] { "song.ogg", "tune.ogg" }) File.Copy(Path.Combine(f.Game, "data", "music", "theme.ogg"), Path.Combine(mod, song));
            // Half the game's click: 400 samples of silence.
            var wav = new MemoryStream();
            // PCM WAV header: RIFF size 36 + 800 (4 for "WAVE", 8 + 16 for the fmt chunk, 8 for
            // the data header, then the data), format 1, one channel, 8000 Hz, 16000 bytes a
            // second (8000 x 2), 2-byte blocks of 16 bits; 800 zero bytes are 400 silent samples.
            using (var w = new BinaryWriter(wav))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + 800); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(800); w.Write(new byte[800]);
            }
            // ToArray still works after the BinaryWriter has closed the MemoryStream.
            File.WriteAllBytes(Path.Combine(mod, "beep.wav"), wav.ToArray());
            Directory.CreateDirectory(Path.Combine(mod, "textures"));
            File.WriteAllBytes(Path.Combine(mod, "textures", "cursor.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEUlEQVR4nGP4z8DwH4QZYAwAR8oH+WdZbrcAAAAASUVORK5CYII="));
            // The mod's data lays its own body sprite over the game's (8x16): an XNB Texture2D, 6x10,
            // white with a see-through top-left corner.
            var xnb = new MemoryStream();
            // XNB Texture2D with a width of 6 and height of 10, one level and 240 bytes of data, 6
            // x 10 pixels of 4 bytes; the 4 zero bytes make the first, top-left pixel see-through
            // and the 236 bytes of 255 make the rest white.
            using (var w = new BinaryWriter(xnb))
            {
                w.Write("XNBw".ToCharArray()); w.Write((byte)5); w.Write((byte)0); w.Write(0);
                w.Write((byte)1); w.Write("Microsoft.Xna.Framework.Content.Texture2DReader"); w.Write(0); w.Write((byte)0); w.Write((byte)1);
                w.Write(0); w.Write(6); w.Write(10); w.Write(1); w.Write(240); w.Write(new byte[4]); w.Write(Enumerable.Repeat((byte)255, 236).ToArray());
            }
            Directory.CreateDirectory(Path.Combine(mod, "data", "world"));
            File.WriteAllBytes(Path.Combine(mod, "data", "world", "body.xnb"), xnb.ToArray());
            // Existing Width, Height and UiScale lines are dropped before the new ones are added,
            // so each key appears once in the ini.
            var ini = Path.Combine(f.Works, "config", "UnderRailWorks.ini");
            File.WriteAllLines(ini, File.ReadAllLines(ini).Where(l => !l.StartsWith("Width=") && !l.StartsWith("Height=") && !l.StartsWith("UiScale="))
                .Concat(new[] { "Width=3840", "Height=2160", "UiScale=200" }));
            File.Delete(Path.Combine(f.Game, "config.dat"));
            // A GOG copy of the game: no SteamHelper.dll beside it.
            File.Delete(Path.Combine(f.Game, "SteamHelper.dll"));
            f.Environment["UNDERRAILWORKS_TEST"] = "1";
            f.Environment["UNDERRAILWORKS_TEST_STORE"] = Path.Combine(f.Game, "store");
            // works.drawtrace comes before the drawing commands so drawtrace.txt, read below,
            // records the frames they cause.
            f.Launch("", "works.newgame", "works.accept Hero", "works.drawtrace", "drawsound.host", "drawsound.cursor", "drawsound.pictures", "drawsound.body",
                "drawsound.sound", "drawsound.song tune", "drawsound.send", "drawsound.save", "drawsound.shots",
                "drawsound.light", "works.view", "works.view", "drawsound.lit", "works.drawstats", "works.gamecode check", "works.health");
            Output = f.Output;
            Log = f.WorksLog;
            // Read here rather than in a test, though the folder stays until Dispose, so every
            // test sees the same text.
            Trace = File.ReadAllText(Path.Combine(f.Works, "drawtrace.txt"));
        }

        public void Dispose() { f.Dispose(); }
    }

    public class DrawSoundTests : IClassFixture<DrawSoundRun>
    {
        readonly DrawSoundRun run;

        public DrawSoundTests(DrawSoundRun run) { this.run = run; }

        [Fact]
        public void TexturePackPictureStandsInForTheGamesCursor()
        {
            Assert.Contains("cursor 2x2, the game's 4x4", run.Output);
        }

        [Fact]
        public void GamePicturesAreListedExportedAndOverlaidByAModsData()
        {
            Assert.Contains(@"pictures cursor, loading, world\body; cursor exported True as 4x4", run.Output);
            // Slashes are turned into backslashes so the check matches whichever separator the log
            // uses.
            Assert.Contains(@"data: data\world\body.xnb from drawsound", run.Log.Replace('/', '\\'));
            Assert.Contains("sprite 6x10", run.Output);
        }

        [Fact]
        public void ModSoundsAndSongsPlayThroughTheGamesBankAndMusic()
        {
            Assert.Contains("sound Playing, paused True Paused, resumed True, stopped True Stopped; the game's click plays 800 bytes", run.Output);
            Assert.Contains("music: opened song.ogg", run.Log);
            Assert.DoesNotContain("music: opened theme.ogg", run.Log);
            Assert.Contains("music: opened tune.ogg", run.Log);
        }

        [Fact]
        public void CharactersDrawWithSpritesWhoseMasksAnswerFromPixels()
        {
            // [1-9]\d* accepts only a positive number without leading zeros, so a 0x0 body or no
            // overlap fails the match.
            Assert.Matches(@"body [1-9]\d*x[1-9]\d* drawable True, solid in the middle True, at the corner False, overlap with itself [1-9]", run.Output);
            Assert.Matches(@"Character of Hero at 2,2 screen \d+,\d+ [1-9]\d*x[1-9]\d*\r?\n", run.Trace);
        }

        [Fact]
        public void ModLightsTileMarksLayerRoutesAndDumpsReachTheWorldsDrawing()
        {
            // The back-reference \1 makes the number of lighting calls equal the number of frames,
            // and the braces of the colour values are escaped for the regex.
            Assert.Matches(@"lighting asked (\d+) times in \1 frames, strength 0.5; ambient \{R:128 G:128 B:128 A:255\} given as \{R:191 G:191 B:191 A:255\}, "
                + @"the player's light now \{R:255 G:0 B:0 A:255\}; the player's tile drawn [1-9]\d* times; dump drawsound-world.png 3840x2160", run.Output);
            Assert.Matches(@"layers coloured: [1-9]\d*, by drawsound [1-9]", run.Output);
            Assert.Matches(@"layers routed: [1-9]\d* hidden, [1-9]\d* copied, 0 split; since the start hidden by drawsound [1-9]\d*, copied by drawsound [1-9]", run.Output);
            Assert.Matches(@"post-processing: [1-9]\d* frames, 1 passes drawn by 1 handler\(s\)", run.Output);
            Assert.Matches(@"tile marks: [1-9]\d* drawn", run.Output);
        }

        [Fact]
        public void ScreenTakesTheSetSizeWithScaleHalfPixelAndSavePicture()
        {
            Assert.Contains("interface: 200% scale, 3840x2160 area at 0,0 on 3840x2160, laid out for 1920x1080", run.Log);
            Assert.Contains("the half-pixel offset taken out of the world batch's projection", run.Log);
            Assert.Contains("save pictures 1920x1080", run.Output);
        }

        [Fact]
        public void NameMapAndHealthFindEveryGameName()
        {
            // (\d+)/\1 and (\d+)/\2 demand that the found count equals the total for both types
            // and members.
            Assert.Matches(@"types (\d+)/\1, members (\d+)/\2, not found 0", run.Output);
            Assert.Contains("parts that didn't start: none; game members not found: 0; patch errors: 0", run.Output);
        }

        [Fact]
        public void OnlineGameHostedOverTheTestStoreCarriesAMessage()
        {
            Assert.Contains("hosted a game", run.Output);
            Assert.Contains("received hello", run.Output);
        }

        [Fact]
        public void GogGamesAchievementGoesThroughTheHelper()
        {
            // With SteamHelper.dll deleted the achievement goes through Galaxy calls of the
            // helper, unlike GameTests' SetAchievement.
            Assert.Contains("helper: GalaxyInit -> 1", run.Log);
            Assert.Contains("helper: GalaxySetAchievement NEW_GAME -> 1", run.Log);
        }
    }
}
