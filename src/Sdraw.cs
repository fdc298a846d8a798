/*
 * Turns a block's Extra state into geometry on a Vthing. draw picks one branch by block id or
 * Blockdb category, tested in a fixed order where the first match returns, and hands off to Vshape
 * shapes, file models or OBJ models. Oriented blocks get a matrix that moves the block centre to
 * the origin, rotates by the stored direction and moves back. Helpers that set a matrix through
 * modelmat_all restore Identity afterwards, so later geometry on the same Vthing is not
 * transformed.
 */
using System;
using JalranoLib;
using OpenTK;
using balls;

namespace balls
{
    public class Sdraw
    {
        /// <summary>
        /// Turns the door model dir quarter-turns about Y, then moves it to the block centre;
        /// OpenTK multiplies row vectors, so the left matrix applies first. When bit 0 of state is
        /// set, the door gets one more quarter-turn and a 0.4 shift along the Glib.dirx and dirz
        /// offsets for dir.
        /// </summary>
        public static void drawdoor(Vthing thing, Blockid blockid, int dir, short state, DayLight light)
        {
            Loger.log("DOOR: Rotating it {0} state={1}", dir, state);
            Matrix4 mat1 = Matrix4.CreateRotationY((float)((dir * Math.PI) / 2));
            mat1 *= Matrix4.CreateTranslation(0.5f, 0, 0.5f);
            if (blockid == Blockid.Door && (state & 1) > 0)
            {
                mat1 = Matrix4.CreateRotationY((float)((dir * Math.PI) / 2 + Math.PI/2));
                mat1 *= Matrix4.CreateTranslation(0.5f, 0, 0.5f);
                mat1 *= Matrix4.CreateTranslation(0.4f * Glib.dirx(dir), 0, 0.4f * Glib.dirz(dir));
            }
            Vshape.fromfile(thing, blockid, mat1, light, Blockdb.texture(blockid), 1.0f);

        }
        public static void draw_switch(Vthing thing, Extra e, DayLight light)
        {
            Matrix4 mat2 = handle_rotation(e);
            draw_switch_plain(thing,e,light, mat2);
        }

        /// <summary>
        /// Tilts the model 90° about X around the block centre, then orients it by e.d: 4 adds
        /// another 90° (180° in all), 5 takes it back (net 0° about X), and any other value turns
        /// it d quarter-turns about Y, so d=2 gives 180°.
        /// </summary>
        private static Matrix4 handle_rotation(Extra e)
        {
            Matrix4 mat2 = Matrix4.CreateTranslation(-0.5f, -0.5f, -0.5f);
            mat2 *= Matrix4.CreateRotationX((float)(Math.PI / 2));
            if (e.d == 4)
            {
                mat2 *= Matrix4.CreateRotationX((float)(Math.PI / 2));
            }
            else
                if (e.d == 5)
            {
                mat2 *= Matrix4.CreateRotationX(-(float)(Math.PI / 2));
            }
            else
            {
                mat2 *= Matrix4.CreateRotationY((float)((e.d * Math.PI) / 2));
            }
            mat2 *= Matrix4.CreateTranslation(0.5f, 0.5f, 0.5f);
            return mat2;
        }

        public static void draw_light(Vthing thing, Extra e, DayLight light)
        {
            Matrix4 mat2 = handle_rotation(e);
            draw_light_plain(thing, e, light, mat2);
        }
        /// <summary>
        /// Same box as the switch base, drawn without a lever.
        /// </summary>
        public static void draw_light_plain(Vthing thing, Extra e, DayLight light, Matrix4 mat2)
        {
            thing.modelmat_all(mat2);
            Vshape.draw_cube(thing, new OpenTK.Vector3(0.35f, 0.0f, 0.25f), new OpenTK.Vector3(0.3f, 0.25f, 0.5f), Blockdb.texture(e.bid), light);
            thing.modelmat_all(Matrix4.Identity);
        }
        public static void draw_switch_plain(Vthing thing, Extra e, DayLight light, Matrix4 mat2)
        {
            thing.modelmat_all(mat2);
            Vshape.draw_cube(thing, new OpenTK.Vector3(0.35f, 0.0f, 0.25f), new OpenTK.Vector3(0.3f, 0.25f, 0.5f), Blockdb.texture(e.bid), light);
            thing.modelmat_all(Matrix4.Identity);
            // The lever leans −45° when st is 0 or below and +45° when st is positive, turning
            // about an axis parallel to X through y=0, z=0.1 in lever space.
            int sx = -1;
            if (e.st > 0)
            {
                sx = 1;
            }
            Matrix4 matx = Matrix4.Identity;
            matx *= Matrix4.CreateTranslation(-0.10f, 0f, -0.1f);
            matx *= Matrix4.CreateRotationX((float)(sx * (0.5f) * Math.PI / 2));
            matx *= Matrix4.CreateTranslation(0.10f, 0f, 0.1f);
            matx *= Matrix4.CreateTranslation(0.4f, 0.1f, 0.4f);

            // mat2 comes last, so the lever, already placed at (0.4, 0.1, 0.4) in block space,
            // takes the same orientation as the base.
            matx *= mat2;
            thing.modelmat_all(matx);   
            Vshape.draw_cube(thing, new OpenTK.Vector3(0.0f, 0.0f, 0.0f), new OpenTK.Vector3(0.2f, 0.5f, 0.2f), Blockdb.texturetop(e.bid), light);
            thing.modelmat_all(Matrix4.Identity);
        }


     


        /// <summary>
        /// Like drawdoor without the open-state handling: it turns the file model dir quarter-turns
        /// about Y, centres it and uses the caller's texture and scale.
        /// </summary>
        public static void drawrot(Vthing thing, Blockid blockid, int dir, DayLight light,Mtexture texture,float scale)
        {
            Matrix4 mat1 = Matrix4.CreateRotationY((float)((dir * Math.PI) / 2));
            mat1 *= Matrix4.CreateTranslation(0.5f, 0, 0.5f);
            Vshape.fromfile(thing, blockid, mat1, light, texture, scale);
        }


        /// <summary>
        /// Orients like handle_rotation without its first X tilt: dir 4 and 5 tip the block 90°
        /// either way about X, and other values turn it about Y. The back always uses
        /// expander_base.png.
        /// </summary>
        public static void expander(Vthing thing, Mtexture side,Mtexture top, int dir, DayLight light)
        {
            Matrix4 mat2 = Matrix4.CreateTranslation(-0.5f, -0.5f, -0.5f);
            if (dir == 4)
            {
                mat2 *= Matrix4.CreateRotationX((float)(Math.PI / 2));
            }
            else if (dir == 5)
            {
                mat2 *= Matrix4.CreateRotationX(-(float)(Math.PI / 2));
            }
            else
            {
                mat2 *= Matrix4.CreateRotationY((float)((dir * Math.PI) / 2));
            }
            mat2 *= Matrix4.CreateTranslation(0.5f, 0.5f, 0.5f);
            thing.modelmat_all(mat2);

            Mtexture bu = Mtexture.findadd("blocks/expander_base.png");
            Vshape.expander(thing, side,top, bu, light);
            thing.modelmat_all(Matrix4.Identity);
        }

        /// <summary>
        /// Same orientation as expander, but the caller supplies the back texture; Catapult passes
        /// its top texture for both top and back.
        /// </summary>
        public static void direction3d(Vthing thing, Mtexture side,Mtexture top,Mtexture back, int dir, DayLight light)
        {
            Matrix4 mat2 = Matrix4.CreateTranslation(-0.5f, -0.5f, -0.5f);
            if (dir == 4)
            {
                mat2 *= Matrix4.CreateRotationX((float)(Math.PI / 2));
            }
            else if (dir == 5)
            {
                mat2 *= Matrix4.CreateRotationX(-(float)(Math.PI / 2));
            }
            else
            {
                mat2 *= Matrix4.CreateRotationY((float)((dir * Math.PI) / 2));
            }
            mat2 *= Matrix4.CreateTranslation(0.5f, 0.5f, 0.5f);
            thing.modelmat_all(mat2);

            Vshape.expander(thing, side, top, back, light);
            thing.modelmat_all(Matrix4.Identity);
        }

        /// <summary>
        /// Order matters because each branch returns: door, wire, balloon and the other named
        /// blocks are tested before the generic Blockdb.drawrot and isshape categories, and
        /// anything unmatched falls through to a plain cube.
        /// </summary>
        public static void draw(Vthing v, Extra e, DayLight light)
        {
            if (e.bid == Blockid.Tree)
            {
                Vshape.tree(v, e.x, e.z,0.5f,3, light);
                return;
            }
            if (Blockdb.isbranch(e.bid))
            {
                Mtexture texture2=Blockdb.texture(e.bid);
                Mtexture top2 = Blockdb.texturetop(e.bid);
                float size = 1.0f;
                // The last argument folds the position into one number, so x=1, y=2, z=3 gives
                // 1+20+300=321.
                Vshape.branch(v, texture2, top2,size, light, e.d,e.x+e.y*10 + (e.z * 100));
                return;
            }
            if (Blockdb.isflower(e.bid))
            {
                Mtexture texture1 = null;
                // st is capped at GROWTIME-1, and 0 counts as fully grown (vgt=GROWTIME).
                // igt=ng*vgt/GROWTIME in integer math picks a growth texture below the last stage
                // and the normal texture otherwise. With GROWTIME 100 and ng 3, st 50 gives igt 1
                // and growth stage 1, while st 0 gives igt 3 and the full texture.
                int ng = Blockdb.ngrow(e.bid) + 1;
                int gt = Reality.GROWTIME;
                int vgt = Math.Min((int)e.st, gt - 1);
                if (vgt == 0)
                {
                    vgt = gt;
                }
                int igt = ng * vgt / gt;
                if (igt < ng - 1)
                {
                    texture1 = Blockdb.growtexture(e.bid, igt);
                }
                else
                {
                    texture1 = Blockdb.texture(e.bid);
                }
                // At vgt=gt the height is 0.8*fullsize+0.2; smaller vgt scales it down toward the
                // 0.2 floor.
                float scaley = vgt * Blockdb.fullsize(e.bid) / gt * 0.8f + 0.2f;
                Vshape.flower(v, texture1, 0.0f, scaley, light);
                return;
            }
            if (Blockdb.isflower2d(e.bid))
            {
                int gt = Reality.GROWTIME;
                int vgt = Math.Min((int)e.st, gt - 1);
                if (vgt == 0)
                {
                    vgt = gt;
                }
                float scaley = vgt * Blockdb.fullsize(e.bid) / gt * 0.8f + 0.2f;
            
                // Same growth capping as above, without stage textures; x+y*10 is passed as a
                // per-position number.
                Vshape.flower2d(v, Blockdb.texture(e.bid), 0.0f, scaley, light,e.x+e.y*10);
                return;
            }
            if (Blockdb.isflower(e.bid))
            {
                Vshape.flower(v, Blockdb.texture(e.bid), 0.0f, light);
                return;
            }
            if (Blockdb.isleaves(e.bid))
            {
                // Leaves get a position-based offset, so x=3, z=10 gives 1+1=2.
                Vshape.flower(v, Blockdb.texture(e.bid), e.x/3.0f+e.z/10.0f, light);
                return;
            }
            if (e.bid == Blockid.Door)
            {
                drawdoor(v, e.bid, e.d, e.st, light);
                return;
            }
            if (e.bid == Blockid.Wire)
            {
                Mtexture t = Blockdb.texture(e.bid);
                // A wire with wire_out set uses its top texture under a fixed DayLight(1,1) in
                // place of the world light.
                if (e.wire_out)
                {
                    t = Blockdb.texturetop(e.bid);
                    light = new DayLight(1, 1);

                }
                drawrot(v, e.bid, e.d, light, t,1.0f);
                return;

            }
            if (e.bid == Blockid.Balloon)
            {
                drawrot(v, e.bid, e.d, light, Blockdb.texture(e.bid),1.0f);
                return;

            }
            if (Blockid.Catapult == e.bid)
            {
                direction3d(v, Blockdb.texture(e.bid),Blockdb.texturetop(e.bid), Blockdb.texturetop(e.bid), e.d, light);
                return;

            }
            if (Blockid.Expander == e.bid || Blockid.Expander_open == e.bid)
            {
                Mtexture t2 = Blockdb.texture(e.bid);
                // wire_out swaps in the Expander_open side texture; the top always comes from
                // Expander, so both ids share it.
                if (e.wire_out)
                {
                    t2 = Blockdb.texture(Blockid.Expander_open);

                }
                expander(v, t2, Blockdb.texturetop(Blockid.Expander), e.d, light);
                return;

            }
            if (e.bid == Blockid.Shop)
            {
                Vshape.sign(v, Blockdb.texture(e.bid), e.d, light, "Swords...");
                return;

            }
            if (e.bid == Blockid.Sign)
            {
                Vshape.sign(v, Blockdb.texture(e.bid), e.d, light, e.sign_get_text());
                return;

            }
            if (Blockdb.drawrot(e.bid))
            {
                Vshape.direction(v, Blockdb.texture(e.bid), Blockdb.texturetop(e.bid), e.d, light);
                return;
            }
            if (e.bid == Blockid.Water2)
            {
                Vshape.water(v, e, light, Blockdb.texture(e.bid));
                return;
            }
            if (e.bid == Blockid.Lava2)
            {
                Vshape.water(v, e, light, Blockdb.texture(e.bid));
                return;
            }
            if (e.bid == Blockid.Sensor)
            {
                Vshape.paint(v, e, light, Blockdb.texture(e.bid));
                return;
            }
            if (e.bid == Blockid.Cauldron)
            {
                Mtexture t = Mtexture.findadd("blocks/cauldron_top.png");

                // A cauldron with positive st gets the on texture and a fixed DayLight(1,1).
                if (e.st > 0)
                {
                    t = Mtexture.findadd("blocks/cauldron_on.png");
                    light = new DayLight(1, 1);
                }
                Vshape.special(v, 1.0f,1.0f, Blockdb.texture(e.bid), 0, light, t);
                return;

            }
            if (e.bid == Blockid.Switch)
            {
                draw_switch(v, e, light);
                return;
            }
          
            if (e.bid == Blockid.Light)
            {
                draw_light(v, e, light);
                return;
            }

            if (Blockdb.isshape(e.bid))
            {
                
                drawshape(v, e.bid, e.d, light);
                return;
            }

            // Hidden blocks are skipped, and Level is shown as Dirt, unless the local player is in
            // creative mode.
            if (Blockdb.ishidden(e.bid) && !Reality.me.iscreative)
                return;
            Mtexture texture = Blockdb.texture(e.bid);
            if (e.bid == Blockid.Level && !Reality.me.iscreative)
                texture = Blockdb.texture(Blockid.Dirt);
            Vshape.special(v, 1.0f,1.0f, texture, 0, light, null);
        }

        public static void drawshape(Vthing thing, Blockid blockid, int dir, DayLight light)
        {
            balls.obj.OModel model = Blockdb.get_model(blockid);
            Mtexture texture = Blockdb.texture(blockid);
            thing.findadd(texture);

            // Turns the OBJ model dir quarter-turns about Y and centres it, as drawrot does;
            // drawshape2d takes the caller's matrix instead and passes true to build.
            Matrix4 mat1 = Matrix4.CreateRotationY((float)((dir * Math.PI) / 2));
            mat1 *= Matrix4.CreateTranslation(0.5f, 0, 0.5f);
            model.build(thing, light,mat1,false);
        }
        public static void drawshape2d(Vthing thing, Blockid blockid, int dir, DayLight light, Matrix4 mat)
        {
            balls.obj.OModel model = Blockdb.get_model(blockid);
            Mtexture texture = Blockdb.texture(blockid);
            thing.findadd(texture);

            model.build(thing, light, mat, true);
        }
    }
}
