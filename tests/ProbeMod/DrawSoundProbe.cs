/*
 * The test mod's drawing, sound and online probe: at its start it puts its song and sound in
 * place of the game's, adds its own, and chooses a song when asked; its commands answer what the
 * running game draws and plays through Works, and play online over the test store.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks;

public static class DrawSoundProbe
{
    /// <summary>
    /// When null, the music handler leaves the game's choice alone.
    /// </summary>
    static string song;
    /// <summary>
    /// Holds the last Character-kind layer drawn, whichever character it belonged to;
    /// "drawsound.body" needs one to have been drawn.
    /// </summary>
    static Layer body;
    /// <summary>
    /// A sorted set, so each save picture size appears once and in order, however many saves are
    /// made.
    /// </summary>
    static readonly SortedSet<string> shots = new SortedSet<string>();
    /// <summary>
    /// Both are set by "drawsound.light": routing recolours and hides layers on every frame after
    /// it, and dumping asks for one world picture.
    /// </summary>
    static bool routing, dumping;
    /// <summary>
    /// frames is reset by "drawsound.light", so the lighting count can be compared with the frames
    /// drawn since then.
    /// </summary>
    static int lightings, frames, marked;
    /// <summary>
    /// heard is the player's light colour as the first light handler got it, and drawn is the
    /// colour left after all handlers.
    /// </summary>
    static Color? heard, drawn;
    static string dump;

    public static void Start(WorksMod mod)
    {
        Music.Replace(mod, "theme", "song.ogg");
        Music.Add(mod, "tune", "tune.ogg");
        Sound.Replace(mod, "click", "beep.wav");
        Sound.Add(mod, "beep", "beep.wav");
        Music.Choosing.Add(mod, c => { if (song != null) c.Song = song; });
        WorldDraw.LayerDrawing.Add(mod, r =>
        {
            if (r.Layer.Kind == LayerKind.Character) body = r.Layer;
            if (!routing) return;
            // The guard turns blue and is copied into a picture of the mod's, and the scenery is hidden.
            if (r.Layer.Kind == LayerKind.Character && !r.Layer.Entity.Character.IsPlayer)
            {
                r.Layer.SetTint(new Color(0, 0, 255));
                r.AlsoInto(WorldDraw.Picture(mod, "guard"));
            }
            if (r.Layer.Kind == LayerKind.Scenery) r.Hide();
        });
        WorldDraw.PostProcess.Add(mod, p =>
        {
            // Save picture sizes are noted before the dumping check, so saves count even while a
            // dump is waiting, and a save's picture is never the one dumped.
            if (p.ForSaveScreenshot) shots.Add(p.Width + "x" + p.Height);
            // Returning false leaves the picture to the game's own processing.
            if (!dumping || p.ForSaveScreenshot) return false;
            dump = WorldDraw.Dump(mod, p.Input, "world");
            // The flag is cleared straight away, so only one picture is dumped per
            // "drawsound.light"; returning true after copying the input passes the frame through
            // unchanged.
            dumping = false;
            p.CopyInput();
            return true;
        });
        GameEvents.Update.Add(mod, u => frames++);
        Online.Hosted.Add(mod, l => Commands.Print("hosted a game"));
        Online.Received.Add(mod, m => Commands.Print("received " + Encoding.UTF8.GetString(m.Data)));
        Commands.Add(mod, "drawsound.sound", "a mod's sound started, paused, resumed and stopped", run =>
        {
            var h = Sound.Start(mod, "beep");
            var started = h.State;
            var paused = h.Pause() + " " + h.State;
            // Reads, through private fields, the entry the game keeps under "click" and casts it
            // to SoundEffect, so the answer gives the size of the click clip the game now holds.
            var clip = typeof(d6c).GetField("b", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(
                ((Dictionary<string, d6c>)typeof(b6d).GetField("g", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bpo.GetService<dd7>()))["click"]);
            return "sound " + started + ", paused " + paused + ", resumed " + h.Resume() + ", stopped " + h.Stop() + " " + h.State
                + "; the game's click plays " + ((SoundEffect)clip).Buffer.Length + " bytes";
        });
        // Given no words, the song is set back to null and the game's choice stands.
        Commands.Add(mod, "drawsound.song", "the song to choose", run => { song = run.Count > 0 ? run[0] : null; return "choosing " + song; });
        Commands.Add(mod, "drawsound.cursor", "the cursor's picture", run =>
        {
            // The cursor the game serves is set beside the one Assets.Game gives, so the two sizes
            // can be compared.
            var shown = bpo.GetService<cne>().GetResource<Texture2D>("cursor");
            var own = Assets.Game("cursor");
            return "cursor " + shown.Width + "x" + shown.Height + ", the game's " + own.Width + "x" + own.Height;
        });
        Commands.Add(mod, "drawsound.pictures", "the game's pictures, and its cursor written to a PNG", run =>
        {
            // The cursor is written into the mod's folder and read back, so the answer gives the
            // size of the file actually written.
            var png = System.IO.Path.Combine(mod.Info.Folder, "cursor-export.png");
            var exported = Assets.Export("cursor", png);
            Texture2D written;
            using (var file = System.IO.File.OpenRead(png)) written = Texture2D.FromStream(null, file);
            return "pictures " + string.Join(", ", Assets.GameTextures) + "; cursor exported " + exported + " as " + written.Width + "x" + written.Height;
        });
        Commands.Add(mod, "drawsound.body", "the player's body layer", run =>
        {
            var b = body.Bounds;
            return "body " + b.Width + "x" + b.Height + " drawable " + body.Drawable + ", solid in the middle " + body.IsSolidAt(b.Center)
                + ", at the corner " + body.IsSolidAt(new Point(b.X, b.Y)) + ", overlap with itself " + body.SolidOverlap(body, 2)
                + ", sprite " + body.Source.Width + "x" + body.Source.Height;
        });
        Commands.Add(mod, "drawsound.save", "saves, with the save's picture", run => "saved " + SaveGames.SaveNow("drawsound"));
        Commands.Add(mod, "drawsound.shots", "the save pictures drawn", run => "save pictures " + string.Join(", ", shots));
        Commands.Add(mod, "drawsound.light", "the game's lighting halved, the player's light made red, the guard blue, the scenery hidden, the player's tile marked and the next world picture dumped", run =>
        {
            // Each time the game asks for its lighting strength it gets 0.5, and every ask is
            // counted.
            Lights.GameLighting(mod, () => { lightings++; return 0.5f; });
            // Only a light in sight that belongs to the player is changed: its colour is kept in
            // heard and then replaced by red.
            Lights.Modify.Add(mod, l => { if (l.InSight && l.Object.Character != null && l.Object.Character.IsPlayer) { heard = l.Color; l.Color = Color.Red; } });
            // The light the game's own draw is given for the player, after every handler.
            Lights.Modify.Add(mod, l => { if (l.InSight && l.Object.Character != null && l.Object.Character.IsPlayer) drawn = l.Color; }, HookOrder.Last);
            var at = World.Player.Position;
            // The mark is put on the player's tile, with the position cut to whole numbers, and
            // the handler below counts how often that tile's extras are drawn.
            new TileMarks(mod).Set(new Point((int)at.X, (int)at.Y), new Color(255, 255, 0));
            WorldDraw.TileExtrasDrawn.Add(mod, e => { if (e.Tile.Location == new Point((int)at.X, (int)at.Y)) marked++; });
            routing = dumping = true;
            // Restarting the frame count makes "drawsound.lit" give the lighting asks per frame
            // since this command.
            frames = 0;
            return "lights asked";
        });
        Commands.Add(mod, "drawsound.lit", "what the lighting, the marks and the dump gave", run =>
        {
            var player = World.Player;
            Texture2D png = null;
            // dump stays null until a frame has been drawn after "drawsound.light", and then the
            // answer leaves out the picture size.
            if (dump != null) using (var file = System.IO.File.OpenRead(dump)) png = Texture2D.FromStream(null, file);
            return "lighting asked " + lightings + " times in " + frames + " frames, strength " + Lights.GameStrength + "; ambient " + Lights.Ambient(player.Area)
                + " given as " + heard + ", the player's light now " + drawn + "; the player's tile drawn " + marked + " times"
                + "; dump " + System.IO.Path.GetFileName(dump) + (png == null ? "" : " " + png.Width + "x" + png.Height);
        });
        Commands.Add(mod, "drawsound.host", "hosts an online game", run => "hosting " + Online.Host(2));
        // The message goes to this game's own ID, so the Received handler prints it back.
        Commands.Add(mod, "drawsound.send", "sends itself a message", run => "sent " + Online.Send(Online.MyId, Encoding.UTF8.GetBytes("hello")));
    }
}
