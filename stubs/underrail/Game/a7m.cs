/*
 * Stand-in for the game's type a7m (not the real game): the world view, the control the map is
 * shown in. Its draw (iv) runs the world pass (every tile of the area shown, row by row: what
 * stands there, each thing's layers in the thing's light; a layer with a shader waits in that
 * shader's list, field x; each layer drawn into its thing's box, m), the outline pass (b(cp9):
 * each shader's layers with its effect) and the overlays (vo). It keeps its own and its tile's half size and the
 * batch states a world pass begins with, and owns the world's batch (drl), whose projection it
 * sets for the screen each world pass. A thing standing up (not a floor or the ground) is drawn
 * with the sprite world\body of the game's resources; a creature in the view the player uses gets
 * its outline from the highlight marks (eg0). The stand-in draws nothing: its batch and
 * device only record.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public class a7m : dnn, bkx
{
    static RasterizerState aq = new RasterizerState { ScissorTestEnable = true };

    Dictionary<string, List<a2f>> x = new Dictionary<string, List<a2f>>();
    /// <summary>Half its tile, a 64x32 diamond at zoom 1: 32 across and 16 down.</summary>
    esj @as = new esj(32, 16);
    /// <summary>Half the view's own size: its centre.</summary>
    esj half;
    SpriteSortMode sort;
    BlendState blend;
    SamplerState sampler;
    DepthStencilState depth;
    RasterizerState rasterizer;

    /// <summary>The world's batch.</summary>
    drl world;

    /// <summary>The layer set each thing drawn is drawn with.</summary>
    readonly Dictionary<b0b, bym> sets = new Dictionary<b0b, bym>();

    /// <summary>The highlight marks: they give a creature its outline in the view the player uses.</summary>
    readonly eg0 marks = new eg0();

    /// <summary>Works out the view's half size again after it was moved or resized.</summary>
    public void f()
    {
        half = new esj(a3().c / 2, a3().d / 2);
    }

    /// <summary>Starts the world batch with these states.</summary>
    public void iu(cp9 context, SpriteSortMode s, BlendState b, SamplerState sa, DepthStencilState d, RasterizerState r)
    {
        sort = s;
        blend = b;
        sampler = sa;
        depth = d;
        rasterizer = r;
        context.b().w3(s, b, sa, d, r, null);
    }

    /// <summary>Draws the view: the world, the outlines, then the overlays.</summary>
    public override void iv(e6d time, cp9 context)
    {
        vn(context);
        b(context);
        vo(time, context);
    }

    /// <summary>
    /// The world pass: the interface's batch ends, the world's batch draws every tile of the area
    /// shown, row by row; then the target goes back to the screen (a save's screenshot holds the
    /// world alone) and the interface's batch begins again.
    /// </summary>
    void vn(cp9 context)
    {
        context.a();
        foreach (var list in x.Values) list.Clear();
        iu(context, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, aq);
        if (world == null) world = new drl(new Effect(context.c, new byte[0]));
        world.a(context.c.Viewport.Width, context.c.Viewport.Height);
        var area = anz();
        if (area != null)
        {
            var size = area.n();
            for (int ty = 0; ty < size.d; ty++)
                for (int tx = 0; tx < size.c; tx++)
                    b(context, area.b(tx, ty));
        }
        context.a();
        context.c.SetRenderTarget(null);
        context.a(null);
    }

    /// <summary>Draws what stands on one tile: each thing's layers; a layer with a shader waits in
    /// that shader's list for the outline pass. In the view the player uses a creature's outline is
    /// made again each frame (the keys held now).</summary>
    public void b(cp9 context, ak1 tile)
    {
        foreach (var thing in tile.g())
        {
            var set = Set(thing);
            if (this is mv && thing is c5x)
            {
                set.c().RemoveAll(l => l.a == "Outline");
                marks.a(set, (mv)this, Keyboard.GetState());
            }
            foreach (var layer in set.c())
            {
                if (layer.u == null)
                {
                    a(context, layer, false, this);
                    continue;
                }
                List<a2f> shaded;
                if (!x.TryGetValue(layer.u, out shaded)) x[layer.u] = shaded = new List<a2f>();
                shaded.Add(layer);
            }
        }
    }

    /// <summary>The thing's layer set, made with its body's layer the first time it is drawn (a
    /// thing standing up with the body's sprite).</summary>
    bym Set(b0b thing)
    {
        bym set;
        if (sets.TryGetValue(thing, out set)) return set;
        set = new bym { b = thing };
        var body = new a2f { a = "body", n = set };
        var picture = thing.f || thing.g ? null : bpo.GetService<cne>().GetResource<Texture2D>("world\\body", null);
        if (picture != null)
        {
            body.d = new chf(picture);
            body.c = new Rectangle(0, 0, picture.Width, picture.Height);
        }
        set.a(body);
        sets[thing] = set;
        return set;
    }

    /// <summary>Draws one layer of the world, tinted by the light its thing stands in (the outline
    /// pass draws its layers as they are).</summary>
    public void a(cp9 context, a2f layer, bool shaderPass, bkx pass)
    {
        if (!layer.b) return;
        var own = layer.e;
        var thing = layer.n == null ? null : layer.n.b;
        if (thing != null && !shaderPass)
        {
            Color tint = own ?? Color.White, light = a(thing, thing.c(c.d));
            layer.e = new Color(tint.R * light.R / 255, tint.G * light.G / 255, tint.B * light.B / 255, tint.A);
        }
        if (thing != null) layer.m = Box(thing);
        layer.f3(context, pass);
        layer.e = own;
    }

    /// <summary>A thing's light: the light of the tile it stands on, or the area's ambient light
    /// where no lamp reaches; the area's darkest light while the thing is out of sight.</summary>
    public Color a(b0b thing, bool inSight)
    {
        var area = thing.ag();
        if (area == null) return Color.White;
        if (!inSight) return area.h();
        var at = thing.aj();
        var tile = area.b((int)Math.Floor(at.X), (int)Math.Floor(at.Y));
        var lit = tile == null ? null : tile.f();
        return lit ?? area.p();
    }

    /// <summary>The outline pass: each shader's waiting layers, drawn in a batch with the shader's
    /// effect, clipped to the view.</summary>
    public void b(cp9 context)
    {
        var device = context.c;
        Rectangle was = device.ScissorRectangle;
        var at = this.at();
        device.ScissorRectangle = new Rectangle(at.X, at.Y, a3().c, a3().d);
        foreach (var shaded in x)
        {
            if (shaded.Value.Count == 0) continue;
            var shader = b6l.a(shaded.Key);
            var effect = shader.d3(((DrawContextBase)context).a, this);
            context.a();
            context.b().w3(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, aq, effect);
            foreach (var layer in shaded.Value)
            {
                shader.d4(effect, layer, this);
                a(context, layer, true, this);
            }
            context.a();
            context.a(null);
        }
        device.ScissorRectangle = was;
    }

    /// <summary>Draws the view's overlays (the controls over the map) while the overlay shows,
    /// clipped to the view.</summary>
    public void vo(e6d device, cp9 context)
    {
        var graphics = context.c;
        Rectangle was = graphics.ScissorRectangle;
        var at = this.at();
        graphics.ScissorRectangle = Rectangle.Intersect(was, new Rectangle(at.X, at.Y, a3().c, a3().d));
        if (e.a)
        {
            foreach (var control in al().ToArray())
            {
                if (control.aw()) control.iv(device, context);
            }
        }
        graphics.ScissorRectangle = was;
    }

    /// <summary>The box a thing's layers are drawn into: a tile wide and as high, standing on
    /// where the thing stands on the view.</summary>
    Rectangle Box(b0b thing)
    {
        var origin = at();
        var place = thing.aj();
        var foot = vq(place.X, place.Y, place.Z);
        int width = (int)(64 * y), height = (int)(64 * y);
        return new Rectangle(origin.X + half.c + (int)foot.X - width / 2, origin.Y + half.d + (int)foot.Y - height, width, height);
    }

    /// <summary>Where a tile's floor is drawn on the view: the view's centre, moved by where the
    /// tile lies from the camera.</summary>
    public Vector2 b(int tileX, int tileY)
    {
        var origin = at();
        var from = vq(tileX, tileY, 0f);
        return new Vector2(origin.X + half.c + from.X, origin.Y + half.d + from.Y);
    }
}
