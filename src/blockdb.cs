/*
 * Keeps one static table of block definitions, indexed by the integer value of Blockid, and
 * answers every question the game asks about a block: its category, stacking, digging speed,
 * sounds, smoothing variant, textures, drop item, and how it is drawn when held. The table must be
 * built before any query: load runs load_builtin, which writes fixed slots and then derives flags
 * in a set order, then load_rest on two blocks.txt files, then fill_gaps. After that, loadall
 * loads textures once, marks see-through textures, and registers icons, grow frames and fixed
 * textures. Most queries index blocks directly, so they expect a non-null slot; NiceName, name,
 * issmooth, isdark, exists and issolid test for null first. Texture indices stored on each
 * Blockdef point into the shared textures array, which findadd appends to.
 */
using JalranoLib;
using OpenTK;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using balls.obj;

namespace balls
{
    public class Blockdb 
    {
        /// <summary>
        /// Number of filled entries in textures; findadd writes the next texture at this index and
        /// searches only entries below it.
        /// </summary>
        private static int ntextures = 0;
        /// <summary>
        /// Capacity of the textures array, fixed when the class is first used.
        /// </summary>
        static int MAXTEX = 400;
        /// <summary>
        /// Shared texture table; the top and side fields of each Blockdef hold indices into it, as
        /// texture, texturetop and loadall use them.
        /// </summary>
        public static Mtexture[] textures = new Mtexture[MAXTEX];
        /// <summary>
        /// Definition per block id, sized by Con.Maxblock. Several slots can hold the same Blockdef
        /// object, because the loop over ids from 999 upward and fill_gaps copy references, so a
        /// field written through one id changes every id that shares it.
        /// </summary>
        public static Blockdef[] blocks = new Blockdef[Con.Maxblock];

        /// <summary>
        /// Returns texture number n from the block's own list of texture ids. If the block has no
        /// texture names, or n is past the end of textureids, it falls back to the side texture
        /// from texture(bid). Example: with two texture ids, n of 0 or 1 gives
        /// textures[textureids[n]], and n of 2 gives the side texture.
        /// </summary>
        public static Mtexture get_texture( Blockid bid, int n )
        {
            Loger.log( "get_texture for blockid {0}, n {1}", bid, n );
            // The null test is on the textures name array, set by set_texturelist or a "texture"
            // line, while the lookup below reads textureids.
            if ( blocks[ (int)bid ].textures == null ) {
                // none defined - use standard converter naming
                return texture( bid );
            }
            if ( n >= blocks[ (int)bid ].textureids.Count() ) {
                // use default texture
                return texture( bid );
            }
            int q = blocks[ (int)bid ].textureids[ n ];
            return textures[ q ];
        }
        /// <summary>
        /// Only Chest and Cauldron count as stack-holding blocks.
        /// </summary>
        public static bool isstack(Blockid tool ) {
            if ( tool == Blockid.Chest ) return true;
            if ( tool == Blockid.Cauldron ) return true;
            return false;
        }


        /// <summary>
        /// Delegates to the Blockdef, which builds the side file name itself.
        /// </summary>
        public static string sidefile( Blockid bid )
        {
            return blocks[ (int)bid ].sidefile();
        }

        /// <summary>
        /// The same four tiers that list_picks holds, checked here by direct comparison instead of
        /// a scan.
        /// </summary>
        public static bool isdisrupter( Blockid tool ) {
            if ( tool == Blockid.Diamond_Disrupter ) return true;
            if ( tool == Blockid.Iron_Disrupter ) return true;
            if ( tool == Blockid.Stone_Disrupter ) return true;
            if ( tool == Blockid.Wooden_Disrupter ) return true;
            return false;
        }

        /// <summary>
        /// ismadeof is set in load_builtin's classification loop for ids that pass issword or
        /// ispick, so this is true for swords and disrupters that reach that loop.
        /// </summary>
        public static bool isdig( Blockid tool ) {
            if ( blocks[ (int)tool ].ismadeof ) return true;
            return false;
        }

        /// <summary>
        /// Three fixed ids, plus any block whose isrocky flag was set in load_builtin or by a
        /// "class" line containing "rock" in blocks.txt.
        /// </summary>
        public static bool isrocky(Blockid tool ) {
            if ( tool == Blockid.Rock ) return true;
            if ( tool == Blockid.RockSm ) return true;
            if ( tool == Blockid.Stone ) return true;
            if ( blocks[ (int)tool ].isrocky ) return true;
            return false;
        }
        /// <summary>
        /// Saplings are listed by id; the Seed flag tested by isseed is a separate check.
        /// </summary>
        public static bool issapling(Blockid tool ) {
            if ( tool == Blockid.Ice_sapling ) return true;
            if ( tool == Blockid.Elm_sapling ) return true;
            if ( tool == Blockid.Oak_sapling ) return true;
            return false;
        }
        /// <summary>
        /// Reads the per-block flag, set by fixed index in load_builtin or by a "class" line
        /// containing "wood" in blocks.txt.
        /// </summary>
        public static bool iswoody(Blockid tool ) {
            if ( blocks[ (int)tool ].iswoody ) return true;
            return false;
        }
        /// <summary>
        /// A block belongs to a tree if it is one of the three trunk ids, or carries the Leaves
        /// flag, or carries the Branch flag.
        /// </summary>
        public static bool istree(Blockid tool ) {
            if ( iswood( tool ) ) return true;
            if ( isleaves( tool ) ) return true;
            if ( isbranch( tool ) ) return true;
            return false;
        }
        /// <summary>
        /// Trunk ids only; planks are in isplank, and branches are found by flag.
        /// </summary>
        public static bool iswood(Blockid tool ) {
            if ( tool == Blockid.Oak_wood ) return true;
            if ( tool == Blockid.Elm_wood ) return true;
            if ( tool == Blockid.Ice_wood ) return true;
            return false;
        }
        public static bool isplank( Blockid tool ) {
            if ( tool == Blockid.Oak_plank ) return true;
            if ( tool == Blockid.Elm_plank ) return true;
            if ( tool == Blockid.Ice_plank ) return true;
            return false;
        }
        public static bool issnowy(Blockid tool ) {
            if ( tool == Blockid.Snow ) return true;
            if ( tool == Blockid.SnowSm ) return true;
            return false;
        }
        /// <summary>
        /// Grass and GrassSm by id, plus any block whose isdirty flag was set by index in
        /// load_builtin.
        /// </summary>
        public static bool isdirty(Blockid tool ) {
            if ( tool == Blockid.Grass ) return true;
            if ( tool == Blockid.GrassSm ) return true;
            if ( blocks[ (int)tool ].isdirty ) return true;
            return false;
        }
        /// <summary>
        /// The three egg ids; load_builtin also marks these as creatures during classification.
        /// </summary>
        public static bool isegg(Blockid tool ) {
            if ( tool == Blockid.Egg_Lavaman ) return true;
            if ( tool == Blockid.Egg_Screamer ) return true;
            if ( tool == Blockid.Egg_Shadowman ) return true;
            return false;
        }


        /// <summary>
        /// Both the still form (Water) and the moving form (Water2).
        /// </summary>
        public static bool iswater(Blockid tool ) {
            if ( tool == Blockid.Water ) return true;
            if ( tool == Blockid.Water2 ) return true;
            return false;
        }
        /// <summary>
        /// Only Water2 is the moving form; Water is the source, as islavawatersource shows.
        /// </summary>
        public static bool iswatermoving(Blockid tool ) {
            if ( tool == Blockid.Water2 ) return true;
            return false;
        }
        public static bool islava(Blockid tool ) {
            if ( tool == Blockid.Lava ) return true;
            if ( tool == Blockid.Lava2 ) return true;
            return false;
        }
        /// <summary>
        /// Union of iswater and islava, written out id by id.
        /// </summary>
        public static bool islavawater(Blockid tool ) {
            if ( tool == Blockid.Water ) return true;
            if ( tool == Blockid.Water2 ) return true;
            if ( tool == Blockid.Lava ) return true;
            if ( tool == Blockid.Lava2 ) return true;
            return false;
        }
        /// <summary>
        /// Only the still forms count as sources; Water2 and Lava2 return false.
        /// </summary>
        public static bool islavawatersource( Blockid tool ) {
            if ( tool == Blockid.Water ) return true;
            if ( tool == Blockid.Lava ) return true;
            return false;
        }

        /// <summary>
        /// Set by hires lines in blocks.txt, by the Smooth-only add_simple overload, and by fixed
        /// index in load_builtin.
        /// </summary>
        public static bool hires( Blockid bid ) {
            return blocks[ (int)bid ].hires;
        }

        /// <summary>
        /// Returns false for every id, so every isaxe test in this class takes the false path.
        /// </summary>
        public static bool isaxe( Blockid bid ) {
            return false;
        }
        public static bool nostack( Blockid bid ) {
            return blocks[ (int)bid ].nostack;
        }
        /// <summary>
        /// Checks run in this order: the Flower2d bit, the Flower bit, the Select and Paste tools,
        /// the Food type, then the per-block inhand2d field. Any one of them makes draw_tool draw
        /// the item as a flat textured rectangle.
        /// </summary>
        public static bool inhand2d( Blockid bid ) {
            if ( ( blocks[ (int)bid ].flag & (int)Blockflag.Flower2d ) > 0 )
                return true;

            if ( ( blocks[ (int)bid ].flag & (int)Blockflag.Flower ) > 0 )
                return true;

            if ( bid == Blockid.Select )
                return true;

            if ( bid == Blockid.Paste )
                return true;

            if ( blocks[ (int)bid ].type == Blocktype.Food )
                return true;

            return blocks[ (int)bid ].inhand2d;
        }
        /// <summary>
        /// Only two stack sizes exist: 1 for nostack blocks and 64 for everything else. isitem
        /// relies on the value 1.
        /// </summary>
        public static int maxstack( Blockid bid ) {
            if ( blocks[ (int)bid ].nostack ) return 1;
            return 64;
        }

        /// <summary>
        /// Linear scan of list_picks. That static array is set before any static method of the
        /// class runs, so it is ready here even though it is declared at the end of the class.
        /// </summary>
        public static bool ispick(Blockid bid) {
            bool b = false;
            foreach ( Blockid x in list_picks ) {
                if ( bid == x ) {
                    b = true;
                    break;
                }
            }
            return b;
        }

        /// <summary>
        /// Sign and Transporter form one text-bearing group; istext1 keeps Sensor and Wifi as a
        /// separate group.
        /// </summary>
        public static bool istext(Blockid bid) {
            if ( bid == Blockid.Sign ) return true;
            if ( bid == Blockid.Transporter ) return true;
            return false;
        }

        public static bool istext1(Blockid bid) {
            if ( bid == Blockid.Sensor ) return true;
            if ( bid == Blockid.Wifi ) return true;
            return false;
        }


        public static bool iswand(Blockid bid) {
            if ( bid == Blockid.Wand ) return true;
            if ( bid == Blockid.Transmog ) return true;
            if ( bid == Blockid.Smooth ) return true;
            return false;
        }
        public static bool isgun(Blockid bid) {
            if ( bid == Blockid.Shotgun ) return true;
            if ( bid == Blockid.Rifle ) return true;
            return false;
        }

        /// <summary>
        /// Range for the two guns; any other id gets 0.
        /// </summary>
        public static float gun_range(Blockid bid) {
            if ( bid == Blockid.Shotgun ) return 12;
            if ( bid == Blockid.Rifle ) return 38;
            return 0;
        }

        /// <summary>
        /// Shotgun 300, Rifle 100; any other id gets the default of 200 instead of 0.
        /// </summary>
        public static int gun_speed(Blockid bid) {
            if ( bid == Blockid.Shotgun ) return 300;
            if ( bid == Blockid.Rifle ) return 100;
            return 200;
        }
        /// <summary>
        /// The file name is the enum name with its case kept, so Rifle gives "sounds/Rifle.wav".
        /// </summary>
        public static string gun_sound(Blockid bid) {
            return string.Format( "sounds/{0}.wav", bid.ToString() );
        }

        /// <summary>
        /// slap, sword and gun have their own files; every other Hit value falls through to the
        /// ouch sound.
        /// </summary>
        public static string hit_sound(Hit h) {
            if ( h == Hit.slap ) return "sounds/hit_slap.wav";
            if ( h == Hit.sword ) return "sounds/hit_sword.wav";
            if ( h == Hit.gun ) return "sounds/hit_gun.wav";
            return "sounds/hit_ouch.wav";
        }

        /// <summary>
        /// Linear scan of list_swords, the four sword tiers.
        /// </summary>
        public static bool issword(Blockid bid) {
            bool b = false;
            foreach ( Blockid x in list_swords ) {
                if ( bid == x ) {
                    b = true;
                    break;
                }
            }
            return b;

        }

        public static bool istool(Blockid bid) {
            if ( blocks[ (int)bid ].type == Blocktype.Tool ) return true;
            return false;
        }

        /// <summary>
        /// True for Tool-type blocks except the four editing tools Select, Paste, Eraser and
        /// Big_Eraser.
        /// </summary>
        public static bool isinface(Blockid bid) {
            if ( blocks[ (int)bid ].type == Blocktype.Tool ) {
                if ( bid == Blockid.Select ) return false;
                if ( bid == Blockid.Paste ) return false;
                if ( bid == Blockid.Eraser ) return false;
                if ( bid == Blockid.Big_Eraser ) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for every id, like isaxe.
        /// </summary>
        public static bool isshovel( Blockid bid ) {
            return false;
        }

        /// <summary>
        /// The result starts as the block's dig_speed, is multiplied by 1.8 and then by the held
        /// item's tool_speed, and is then adjusted for special pairs. Example: a block with
        /// dig_speed 2 and a tool with tool_speed 0.3 gives 2 × 1.8 × 0.3 = 1.08; if the block is
        /// rocky and the tool is a disrupter, it is halved to 0.54.
        /// </summary>
        public static float dig_speed( Blockid block, Item item ) {
            float r = blocks[ (int)block ].dig_speed;
            // The tool's own Blockdef supplies tool_speed, so the held item's slot must not be
            // null.
            Blockid tool = item.blockid;
            r *= 1.8f; // standard speed
            r *= blocks[ (int)tool ].tool_speed;

            // This replaces the whole product with the tool speed alone, dropping both the block's
            // dig_speed and the 1.8 factor; the later multipliers still apply after it.
            if ( block == Blockid.Iron_wall && item.blockid == Blockid.Diamond_Disrupter ) {
                r = blocks[ (int)tool ].tool_speed;
            }

            if ( isrocky( block ) && isdisrupter( item.blockid ) )
                r *= 0.5f;

            // A sword on a Gateway scales the result by 0.4, and so does a disrupter on the line
            // below; swords and disrupters are separate lists, so at most one of the two applies.
            if ( block == Blockid.Gateway && issword( item.blockid ) )
                r *= 0.4f;

            if ( block == Blockid.Gateway && isdisrupter( item.blockid ) )
                r *= 0.4f;



            // Diamond ore multiplies the result by 20. Iron and Diamond disrupters divide by 20
            // again, so only those two get the normal value back. Example: 1.08 becomes 21.6 with
            // a Stone disrupter and stays 1.08 with an Iron one.
            if ( block == Blockid.Diamond_ore ) {
                r *= 20;
                if ( item.blockid == Blockid.Iron_Disrupter )
                    r /= 20;

                if ( item.blockid == Blockid.Diamond_Disrupter )
                    r /= 20;

            }


            return r;
        }
        public static int ngrow(Blockid bid ) {
            return blocks[ (int)bid ].ngrow;
        }
        public static bool isprojectile( Blockid bid ) {
            return blocks[ (int)bid ].isprojectile;
        }
        /// <summary>
        /// Projectiles cannot be picked up, except Guidewraith, which is let through before the
        /// projectile test.
        /// </summary>
        public static bool canpickup( Blockid bid ) {
            if ( bid == Blockid.Guidewraith ) return true;
            return !( isprojectile( bid ) );
        }
        /// <summary>
        /// shape is set by a "shape" line in blocks.txt, which also switches the block to the
        /// Special type.
        /// </summary>
        public static bool isshape(Blockid blockid) {
            return blocks[ (int)blockid ].shape != null;
        }

        public static bool isfood( Blockid blockid ) {
            if ( blocks[ (int)blockid ].type == Blocktype.Food )
                return true;
            return false;
        }

        /// <summary>
        /// The six ids that have a smooth variant; tosmooth maps each of them, and maps any other
        /// id to itself.
        /// </summary>
        public static bool issmoothable( Blockid blockid ) {
            if ( blockid == Blockid.Grass ) return true;
            if ( blockid == Blockid.Dirt ) return true;
            if ( blockid == Blockid.Snow ) return true;
            if ( blockid == Blockid.Lush ) return true;
            if ( blockid == Blockid.Rock ) return true;
            if ( blockid == Blockid.Sand ) return true;

            return false;
        }

        /// <summary>
        /// Maps a smooth variant back to its base id. Example: tosmooth(Dirt) gives GrassSm, and
        /// unsmooth(GrassSm) gives Grass, so the round trip turns Dirt into Grass.
        /// </summary>
        public static Blockid unsmooth( Blockid blockid ) {
            if ( blockid == Blockid.GrassSm ) return Blockid.Grass;
            if ( blockid == Blockid.SnowSm ) return Blockid.Snow;
            if ( blockid == Blockid.LushSm ) return Blockid.Lush;
            if ( blockid == Blockid.RockSm ) return Blockid.Rock;
            if ( blockid == Blockid.SandSm ) return Blockid.Sand;
            return blockid;
        }

        public static Blockid tosmooth( Blockid blockid ) {
            if ( blockid == Blockid.Dirt ) return Blockid.GrassSm;
            if ( blockid == Blockid.Grass ) return Blockid.GrassSm;
            if ( blockid == Blockid.Snow ) return Blockid.SnowSm;
            if ( blockid == Blockid.Lush ) return Blockid.LushSm;
            if ( blockid == Blockid.Rock ) return Blockid.RockSm;
            if ( blockid == Blockid.Sand ) return Blockid.SandSm;
            return blockid;
        }

        public static bool issmooth(Blockid blockid) {
            // A null table is only logged; the indexing below would then still fail.
            if ( blocks == null )
                Loger.log( "BLOCKS IS NULL PANIC" );
            int i = (int)blockid;
            // An unset slot counts as not smooth rather than failing.
            if ( blocks[ i ] == null ) {
                Loger.log( "blockid is null for this block {0} {1}", i, blockid );
                return false;
            }

            // no longer based on name but on a flag
            if ( ( blocks[ (int)blockid ].flag & (int)Blockflag.NoSmooth ) > 0 )
                return false;

            // The NoSmooth bit wins over Smooth, so Water2 and Lava2, which carry both, are not
            // smooth here but are smooth for issmoothish.
            bool b = ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Smooth ) > 0 );
            // GrassSm is the one id checked against its flags; if its Smooth bit is missing, this
            // throws so that a broken table does not go unnoticed.
            if ( blockid == Blockid.GrassSm ) {
                if ( !b ) {
                    throw new Exception( "issmooth failed" );
                }
            }
            return b;
        }

        /// <summary>
        /// height is set only by a "height" line in blocks.txt.
        /// </summary>
        public static bool isheight( Blockid blockid ) {
            Blockdef bd = blocks[ (int)blockid ];
            if ( bd.height == null )
                return false;
            return true;
        }

        /// <summary>
        /// corner indexes the four corner heights, 0 to 3. Blocks without heights return 1 for
        /// every corner. Example: "height: 1,0.5,0.5,1" gives 0.5 for corner 1.
        /// </summary>
        public static float get_height( Blockid blockid, int corner ) {
            Blockdef bd = blocks[ (int)blockid ];
            if ( bd.height == null )
                return 1;
            return bd.height[ corner ];
        }

        /// <summary>
        /// Tests only the Smooth bit, ignoring NoSmooth, unlike issmooth.
        /// </summary>
        public static bool issmoothish( Blockid blockid ) {
            return ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Smooth ) > 0 );
        }

        /// <summary>
        /// Returns the name given at definition time, which can contain spaces, such as "Oak
        /// Branch"; an unset slot returns a fixed placeholder.
        /// </summary>
        public static string NiceName( Blockid blockid ) {
            if ( blocks[ (int)blockid ] == null )
                return "UNKNOWN_BLOCK";
            return blocks[ (int)blockid ].name;
        }
        /// <summary>
        /// Something counts as an item if it stacks to 1 or is a gun.
        /// </summary>
        public static bool isitem( Blockid blockid ) {
            if ( maxstack( blockid ) == 1 ) return true;
            if ( isgun( blockid ) ) return true;
            return false;
        }

        /// <summary>
        /// Lowercased rootname of the definition; negative ids and unset slots return fixed
        /// placeholder strings.
        /// </summary>
        public static string name( Blockid blockid ) {
            if ( (int)blockid < 0 ) return "negative";
            if ( blocks[ (int)blockid ] == null ) return "invalid_blockid_name";
            return blocks[ (int)blockid ].rootname().ToLower();
        }
        /// <summary>
        /// Tool-type blocks return the plain name, and every other type gets the "block_" prefix.
        /// draw_tool reads its material from the text before the first underscore, so it depends on
        /// tools having no prefix.
        /// </summary>
        public static string block_name( Blockid blockid ) {
            string name = Blockdb.name( blockid );
            if ( blocks[ (int)blockid ].type == Blocktype.Tool )
                return name; // legacy naming convention

            return "block_" + name;

        }
        /// <summary>
        /// Always adds the prefix, even for tools.
        /// </summary>
        public static string float_name( Blockid blockid ) {
            string name = Blockdb.name( blockid );
            return "block_" + name;

        }
        public static bool isoutput( Blockid blockid ) {
            return ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Output ) > 0 );
        }
        public static bool isinput( Blockid blockid ) {
            return ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Input ) > 0 );
        }


        /// <summary>
        /// Xor, Electrolyzer, And and Not are the only ids with this property.
        /// </summary>
        public static bool uitop( Blockid blockid ) {
            if ( blockid == Blockid.Xor ) return true;
            if ( blockid == Blockid.Electrolyzer ) return true;
            if ( blockid == Blockid.And ) return true;
            if ( blockid == Blockid.Not ) return true;
            return false;
        }

        /// <summary>
        /// A block counts as iso if it has a model shape or is of the Normal type.
        /// </summary>
        public static bool isiso( Blockid blockid ) {
            if ( isshape( blockid ) ) return true;
            if ( blocks[ (int)blockid ].type == Blocktype.Normal ) return true;
            return false;
        }

     
        /// <summary>
        /// Any block that is not Special and does not carry the Smooth bit is simple.
        /// </summary>
        public static bool issimple( Blockid blockid ) {
            if ( blocks[ (int)blockid ].type == Blocktype.Special ) return false;
            if ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Smooth ) > 0 )
                return false;
            return true;
        }

        // more compact way to define the very common types
        private static void add_simple( Blockid bid, Blocktype btype, Blockflag flag = 0 ) {
            // The constructor receives only a name, so the id is stored separately in me.
            // build_stack later compares me against the slot index. Calling any overload again for
            // the same id replaces the earlier definition.
            blocks[ (int)bid ] = new Blockdef( bid.ToString(), btype, false, (Blockflag)flag );
            blocks[ (int)bid ].me = bid;
        }
        private static void add_simple( Blockid bid, string name, Blocktype btype ) {
            blocks[ (int)bid ] = new Blockdef( name, btype );
            blocks[ (int)bid ].me = bid;
        }
        private static void add_simple( Blockid bid, Blocktype btype ) {
            blocks[ (int)bid ] = new Blockdef( bid.ToString(), btype );
            blocks[ (int)bid ].me = bid;
        }
        private static void add_simple( Blockid bid, string name, Blocktype btype, bool istop, Blockflag flag, int ngrow, float fullsize, Blockid plant ) {
            blocks[ (int)bid ] = new Blockdef( name, btype, istop, flag, ngrow, fullsize, plant );
            blocks[ (int)bid ].me = bid;
        }

        /// <summary>
        /// hires is switched on only when the flag equals Smooth exactly. GrassSm gets it, but
        /// Water2, whose flag is Smooth combined with other bits, does not.
        /// </summary>
        private static void add_simple( Blockid bid, string name, Blocktype btype, bool istop, Blockflag flag ) {
            blocks[ (int)bid ] = new Blockdef( name, btype, istop, (Blockflag)flag );
            blocks[ (int)bid ].me = bid;
            if ( flag == Blockflag.Smooth ) {
                blocks[ (int)bid ].hires = true;
                blocks[ (int)bid ].side_hires = true;
            }
        }


        private static void add_simple( Blockid bid, string name, Blocktype btype, Blockid plant, Blockflag flag = 0 ) {
            blocks[ (int)bid ] = new Blockdef( name, btype, plant, (Blockflag)flag );
            blocks[ (int)bid ].me = bid;
        }

        private static void add_simple( Blockid bid, string name, Blocktype btype, bool istop ) {
            blocks[ (int)bid ] = new Blockdef( name, btype, istop );
            blocks[ (int)bid ].me = bid;
        }

        /// <summary>
        /// Splits "key: value". It returns false only when the line has no colon, which load_rest
        /// treats as the end of a block. The value starts two characters after the colon and is
        /// then trimmed, so "texture: a,b" gives var "texture" and val "a,b". Substring errors are
        /// swallowed: "key:" at the end of a line keeps val empty, and ":x" fails on var[0],
        /// leaving var empty, which load_rest skips.
        /// </summary>
        private static bool split_line( string line, out string var, out string val ) {
            var = val = "";
            int i = line.IndexOf( ":" );
            if ( i < 0 ) return false;
            try {
                var = line.Substring( 0, i );
                // Comment keys return true at once, with an empty value, so they neither end a
                // block nor set a field.
                if ( var[ 0 ] == '#' ) return true;

                val = line.Substring( i + 2 );
                val = val.Trim();
            }
            catch { } // is forgiving if i dont want a comma at the end of the last line for example
            return true;
        }
        /// <summary>
        /// Uses substring tests, so one value can set several flags: "rock,plant" sets both isrocky
        /// and isplanty, and any value containing "wood" sets iswoody.
        /// </summary>
        private static void set_class( Blockdef bdef, string cl ) {
            // could be multiple classes
            if ( cl.Contains( "block" ) ) bdef.isblock = true;
            if ( cl.Contains( "wood" ) ) bdef.iswoody = true;
            if ( cl.Contains( "rock" ) ) bdef.isrocky = true;
            if ( cl.Contains( "plant" ) ) bdef.isplanty = true;
            if ( cl.Contains( "decoration" ) ) bdef.isdecoration = true;
        }

        /// <summary>
        /// Forwards to Spell.spell_add on every flush, even when the block had no spell lines and
        /// spell is still null.
        /// </summary>
        private static void add_spell( Blockdef bdef, string spell, string spell_uses, int creates, string type ) {
            Spell.spell_add( bdef, spell, spell_uses, creates, type );
        }
        /// <summary>
        /// Reads blocks separated by lines without a colon. Each "name" line takes the next id,
        /// counting up from startid, so the order of entries in the file decides the ids. A block
        /// is stored when its separator or the end of the file is reached, and only if it got a
        /// name. Keys that use bdef.me, such as mixrule, must come after the name line of their
        /// block.
        /// </summary>
        public static void load_rest( string fname, int startid ) {
            Loger.log( "load_rest {0}", fname );
            if ( !System.IO.File.Exists( fname ) ) {
                Loger.log( "load_rest: could not find {0}", fname );
                return;
            }

            // Per-block state. It is reset after every separator line, so no value carries over
            // from one block to the next.
            Blockdef bdef = new Blockdef();
            string spell_uses = null;
            string spell = null;
            int spell_creates = 1;
            string spell_type = "decoration";

            StreamReader file = new StreamReader( fname );
            string line;
            while ( ( line = file.ReadLine() ) != null ) {
                // The line has no colon, so the block being read ends here. On a blank line var is
                // empty and the checks further down skip the line.
                if ( !split_line( line, out string var, out string val ) ) {
                    // end of a block
                    if ( bdef.me != Blockid.Air ) {
                        blocks[ (int)bdef.me ] = bdef;
                        // Only blocks whose class included "block" get the "block" spell type.
                        if ( bdef.isblock ) spell_type = "block"; // blocks can be spelled
                        else spell_type = "decoration";

                        add_spell( bdef, spell, spell_uses, spell_creates, spell_type );
                    }

                    bdef = new Blockdef();
                    spell_uses = null;
                    spell = null;
                    spell_creates = 1;
                    spell_type = "decoration";

                }
                if ( var.Length == 0 ) continue; // empty or spaces (ignoring errors)
                if ( var[ 0 ] == '#' )
                    continue;

                if ( var == "name" ) {
                    // Postfix increment: with startid 150 the first named block gets 150 and the
                    // second 151. A second name line inside one block takes a further id and moves
                    // the definition to it.
                    bdef.me = (Blockid)( startid++ );
                    bdef.force_name = bdef.name = val;
                    // By default a block drops itself; a "drop" line, or the later passes in
                    // load_builtin, can change this.
                    bdef.seed = bdef.name;  // can be changed later when all are defined

                    continue;
                }
                if ( var == "walkthru" ) {
                    // The file states walkthru, so the value is inverted before it is stored as
                    // issolid.
                    bdef.issolid = !( clib.istrue( val ) );
                    continue;
                }
                if ( var == "islight" ) {
                    bdef.islight = clib.istrue( val );
                    continue;
                }
                if ( var == "translucent" ) {
                    if ( clib.istrue( val ) ) bdef.flag |= (int)Blockflag.Translucent;
                    continue;
                }
                if ( var == "class" ) {
                    set_class( bdef, val );
                    continue;
                }
                if ( var == "drop" ) {
                    bdef.seed = val;
                    continue;
                }
                if ( var == "texture" ) {
                    // Stores texture names only; textureids is not filled here.
                    bdef.textures = val.Split( ",".ToCharArray() );
                    continue;
                }
                if ( var == "hastop" ) {
                    bdef.hastop = clib.istrue( val );
                    continue;
                }
                if ( var == "mixrule" ) {
                    // Registers the rule against the id assigned so far; before any name line that
                    // id is whatever a new Blockdef holds.
                    Mixing.add_rule( val, bdef.me, (int)Blockflag.Builtin );
                    continue;
                }
                if ( var == "hires" ) {
                    bdef.hires = clib.istrue( val );
                    bdef.side_hires = clib.istrue( val );
                    continue;
                }
                if ( var == "spell" ) {
                    spell = val;
                    continue;
                }
                if ( var == "spell_uses" ) {
                    spell_uses = val;
                    continue;
                }
                if ( var == "spell_creates" ) {
                    spell_creates = clib.atoi( val );
                    continue;
                }
                if ( var == "tscale" ) {
                    bdef.tscale = clib.atof( val );
                    continue;
                }
                if ( var == "height" ) {
                    string[] k1 = val.Split( ",".ToCharArray() );
                    int i2 = 0;
                    // Always four corners. Values that are not given stay 0, and a fifth value
                    // throws IndexOutOfRangeException.
                    bdef.height = new float[ 4 ];
                    foreach ( string str in k1 ) {
                        bdef.height[ i2++ ] = (float)clib.atof( str );
                    }
                    continue;
                }

                if ( var == "shape" ) {
                    bdef.shape = val;
                    // A model shape forces the Special type, which takes the block out of isiso's
                    // Normal test and of issimple.
                    bdef.type = Blocktype.Special;
                    continue;
                }


                Loger.log( "Unknown line in blocks.txt file {0}", line );               
            }

            file.Close();

            // The last block of the file usually has no trailing separator line, so it is flushed
            // here with the same steps as inside the loop.
            if ( bdef.me != Blockid.Air ) {
                blocks[ (int)bdef.me ] = bdef;
                if ( bdef.isblock ) spell_type = "block"; // blocks can be spelled
                else spell_type = "decoration";

                add_spell( bdef, spell, spell_uses, spell_creates, spell_type );
            }
            // startid was incremented once per name line, so startid - 1 is the highest id handed
            // out.
            Loger.log( "Last block defined is {0}", startid - 1 );
        }
        /// <summary>
        /// Builds the whole table. Built-in definitions come first, so a file entry whose assigned
        /// id matches a built-in slot replaces that slot. Base ids count up from 150 and local ids
        /// from 500, so the two ranges stay apart only while the base file names fewer than 350
        /// blocks. fill_gaps must run last, after every file has been read.
        /// </summary>
        public static void load() {
            Loger.log( "blocks: load starting" );
            load_builtin();

            Loger.log( "blocks: load starting base rest" );
            load_rest( Util.commonpath( "base/blocks/blocks.txt" ), 150 );

            Loger.log( "blocks: load starting local rest" );
            load_rest( Util.commonpath( "blocks/blocks.txt" ), 500 );

            Loger.log( "blocks: load finished, red marble {0}", 93 );
            fill_gaps();
        }

        private static void fill_gaps() {
            // when writing to an array elsewhere make sure there are no gaps - better ways to do this         
            for ( int i = 0; i < Con.Maxblock; i++ ) {
                // Every gap receives the same Blockdef object as slot 105, not a copy. If slot 105
                // is itself empty, the gaps stay null.
                if ( blocks[ i ] == null ) blocks[ i ] = blocks[ 105 ];
            }
        }

        private static void set_texturelist( Blockid bid, string val ) {
            // Splits the comma-separated names into the Blockdef's textures array, replacing any
            // earlier list for that block.
            blocks[ (int)bid ].textures = val.Split( ",".ToCharArray() );
        }

        /// <summary>
        /// Order matters throughout. add_simple creates the definitions. Then fixed numeric
        /// indices, which must match the numeric values of Blockid, set flags and speeds. Loops
        /// then set default drops, plant drops and wood dig speed. Finally one classification loop
        /// derives categories, and a few overrides come after it. A flag set before the
        /// classification loop can be changed by it; flags set after the loop stay as they are.
        /// </summary>
        public static void load_builtin() {

            // explicit override for these 
            add_simple( Blockid.Air, Blocktype.Air );
            add_simple( Blockid.NotLoaded, Blocktype.Normal );

            add_simple( Blockid.Glass, Blocktype.Normal, Blockflag.Translucent );
            add_simple( Blockid.Ice, Blocktype.Normal, Blockflag.Translucent );
            add_simple( Blockid.Water, Blocktype.Normal, Blockflag.Translucent );
            add_simple( Blockid.Oxygen, Blocktype.Normal, Blockflag.Translucent );
            add_simple( Blockid.Airlock, Blocktype.Normal, Blockflag.Translucent );
            add_simple( Blockid.Green_quartz, Blocktype.Normal, Blockflag.Translucent );
            add_simple( Blockid.Gateway, Blocktype.Normal, Blockflag.Translucent );

            // built in fire and flame because they are hardwired into spells
            // can replaced fire sound with more appropriate for heat map
            // can replace flame graphics with different
            add_simple( Blockid.Fire, Blocktype.Special, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) ); // yes it does look like flowers they are swaying 
            add_simple( Blockid.Flame, Blocktype.Special, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) );

            // Water2 and Lava2 carry both Smooth and NoSmooth, so issmooth reports false for them
            // while issmoothish and isdark treat them as smooth.
            add_simple( Blockid.Water2, "Water2", Blocktype.Normal, false, (Blockflag)( (int)Blockflag.Smooth | (int)Blockflag.NoSmooth | (int)Blockflag.Translucent ) );
            add_simple( Blockid.Lava, "Lava", Blocktype.Normal, false );
            add_simple( Blockid.Lava2, "Lava2", Blocktype.Normal, false, (Blockflag)( (int)Blockflag.Smooth | (int)Blockflag.NoSmooth ) );
            add_simple( Blockid.Cobweb, "Cobweb", Blocktype.Normal, false, Blockflag.Transparent );
            add_simple( Blockid.Rose, "Rose", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Flower2d | (int)Blockflag.Transparent ) );
            add_simple( Blockid.Rose_petals, "Rose Petals", Blocktype.Tool, Blockid.Rose );
            add_simple( Blockid.Raw_duck, "Raw Duck", Blocktype.Tool );
            add_simple( Blockid.DuckalOrange, "DuckalOrange", Blocktype.Food );

            add_simple( Blockid.Magic_Feather, "Magic Feather", Blocktype.Special );
            add_simple( Blockid.Invisibility, "Invisibility", Blocktype.Tool );
            add_simple( Blockid.Glider, "Glider", Blocktype.Tool );
            add_simple( Blockid.Spell5, Blocktype.Normal );
            add_simple( Blockid.Daisy, "Daisy", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Flower2d | (int)Blockflag.Transparent ) );
            add_simple( Blockid.Daisy2, "Daisy2", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Flower2d | (int)Blockflag.Transparent ) );

            // has to be flower since draw code etc. test these instead of is seed
            add_simple( Blockid.Bush, "Bush", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) );
            add_simple( Blockid.Oak_branch, "Oak Branch", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Branch | (int)Blockflag.Transparent ) );
            add_simple( Blockid.Oak_leaves, "Oak Leaves", Blocktype.Normal );
            add_simple( Blockid.Oak_plank, "Oak Plank", Blocktype.Normal );
            add_simple( Blockid.Oak_wood, "Oak Wood", Blocktype.Normal );
            // The last three arguments are ngrow, fullsize and plant; the sapling names itself as
            // its plant.
            add_simple( Blockid.Oak_sapling, "Oak Sapling", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Flower | (int)Blockflag.Seed | (int)Blockflag.Transparent ), 0, 2.0f, Blockid.Oak_sapling );

            add_simple( Blockid.Plywood, "Plywood", Blocktype.Normal );
            add_simple( Blockid.Ice_branch, "Ice Branch", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Branch | (int)Blockflag.Transparent ) );
            add_simple( Blockid.Ice_leaves, "Ice Leaves", Blocktype.Normal );
            add_simple( Blockid.Ice_plank, "Ice Plank", Blocktype.Normal );
            add_simple( Blockid.Ice_wood, "Ice Wood", Blocktype.Normal );
            add_simple( Blockid.Ice_sapling, "Ice Sapling", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Flower | (int)Blockflag.Seed | (int)Blockflag.Transparent ), 0, 2.0f, Blockid.Ice_sapling );
            // The Ice and Elm saplings reuse the Oak sapling texture name.
            set_texturelist( Blockid.Ice_sapling, "Oak_sapling" );

            add_simple( Blockid.Elm_branch, "Elm Branch", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Branch | (int)Blockflag.Transparent ) );
            add_simple( Blockid.Elm_leaves, "Elm Leaves", Blocktype.Normal );
            add_simple( Blockid.Elm_plank, "Elm Plank", Blocktype.Normal );
            add_simple( Blockid.Elm_wood, "Elm Wood", Blocktype.Normal );
            add_simple( Blockid.Elm_sapling, "Elm Sapling", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Flower | (int)Blockflag.Seed | (int)Blockflag.Transparent ), 0, 2.0f, Blockid.Elm_sapling );
            set_texturelist( Blockid.Elm_sapling, "Oak_sapling" );

            add_simple( Blockid.Copper_ore, "Copper Ore", Blocktype.Normal );
            add_simple( Blockid.Iron_ore, "Iron Ore", Blocktype.Normal );
            add_simple( Blockid.Diamond_ore, "Diamond Ore", Blocktype.Normal );
            add_simple( Blockid.Clay, "Clay", Blocktype.Normal );
            add_simple( Blockid.Fluorite, "Fluorite", Blocktype.Normal );
            add_simple( Blockid.Brick, "Brick", Blocktype.Normal );
            add_simple( Blockid.Iron_wall, "Iron Wall", Blocktype.Normal );

            add_simple( Blockid.Marble, "Marble", Blocktype.Normal );
            add_simple( Blockid.Marble_green, "Marble_green", Blocktype.Normal );
            add_simple( Blockid.Marble_red, "Marble_red", Blocktype.Normal );

            add_simple( Blockid.Lime, "Lime", Blocktype.Normal );
            add_simple( Blockid.Concrete_block, "Concrete_Block", Blocktype.Normal );

            add_simple( Blockid.Bread, Blocktype.Normal );
            add_simple( Blockid.Cheese, Blocktype.Normal );
            add_simple( Blockid.Stone, "Stone", Blocktype.Normal );
            add_simple( Blockid.Dirt, "Dirt", Blocktype.Normal );

            add_simple( Blockid.Dirtwand, "Dirtwand", Blocktype.Normal );
            add_simple( Blockid.Gold, "Gold", Blocktype.Normal );
            add_simple( Blockid.Plank, "Plank", Blocktype.Tool );
            add_simple( Blockid.Wooden, "Wooden", Blocktype.Tool );
            add_simple( Blockid.Stick, "Stick", Blocktype.Normal );
            add_simple( Blockid.Chocmilk, "Chocmilk", Blocktype.Normal );
            add_simple( Blockid.BubbleMaker, "Bubble Maker", Blocktype.Special, true, Blockflag.Input );
            add_simple( Blockid.Shrub, Blocktype.Special, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) );
            add_simple( Blockid.Weed, Blocktype.Special, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) );
            add_simple( Blockid.Small_Flower, Blocktype.Special, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) );
            add_simple( Blockid.Small_bush, Blocktype.Special, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ) );

            add_simple( Blockid.Grass, "Grass", Blocktype.Normal, true );
            add_simple( Blockid.GrassSm, "GrassSm", Blocktype.Normal, true, Blockflag.Smooth );
            add_simple( Blockid.Hal, "Hal", Blocktype.Normal );

            add_simple( Blockid.Wishstone, "Wishstone", Blocktype.Normal, false );
            add_simple( Blockid.Snow, "Snow", Blocktype.Normal, false );
            add_simple( Blockid.SnowSm, "SnowSm", Blocktype.Normal, false, Blockflag.Smooth );
            add_simple( Blockid.Lush, "Lush", Blocktype.Normal, true );
            add_simple( Blockid.LushSm, "LushSm", Blocktype.Normal, true, Blockflag.Smooth );
            add_simple( Blockid.Rock, "Rock", Blocktype.Normal, false );
            add_simple( Blockid.RockSm, "RockSm", Blocktype.Normal, false, Blockflag.Smooth );
            add_simple( Blockid.Sand, "Sand", Blocktype.Normal, false );
            add_simple( Blockid.SandSm, "SandSm", Blocktype.Normal, true, Blockflag.Smooth );
            add_simple( Blockid.Extra_Solid, Blocktype.Special );
            // Blackberry has 2 growth stages and names itself as its plant. Its seeds and fruit
            // below also name Blackberry, and the plant-drop loop later uses these links.
            add_simple( Blockid.Blackberry, "Blackberry", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ), 2, 2.0f, Blockid.Blackberry );
            add_simple( Blockid.Blackberry_seeds, "Blackberry_seeds", Blocktype.Special, Blockid.Blackberry, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Seed ) );
            add_simple( Blockid.Blackberry_fruit, "Blackberry_fruit", Blocktype.Food, Blockid.Blackberry );
            add_simple( Blockid.Orange_tree, "Orange tree", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ), 2, 2.0f, Blockid.Orange_tree );
            add_simple( Blockid.Orange_seeds, "Orange seeds", Blocktype.Special, Blockid.Orange_tree, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Seed ) );

            add_simple( Blockid.Oranges, "Oranges", Blocktype.Food, Blockid.Orange_tree );
            add_simple( Blockid.Rose_seeds, "Rose Seeds", Blocktype.Special, Blockid.Rose, Blockflag.Seed );
            add_simple( Blockid.White_flower, "White Flower", Blocktype.Special, false, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Flower ), 1, 1.0f, Blockid.White_flower );
            add_simple( Blockid.White_flower_seeds, "White Flower Seeds", Blocktype.Special, Blockid.White_flower, (Blockflag)( (int)Blockflag.Transparent | (int)Blockflag.Seed ) );

            add_simple( Blockid.Wire, "Wire", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Input | (int)Blockflag.Output ) );
            add_simple( Blockid.Battery, "Battery", Blocktype.Normal, false, Blockflag.Output );
            add_simple( Blockid.And, "And", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Input | (int)Blockflag.Output | (int)Blockflag.Drawrot ) );
            add_simple( Blockid.Not, "Not", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Input | (int)Blockflag.Output | (int)Blockflag.Drawrot ) );
            add_simple( Blockid.Xor, "Xor", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Input | (int)Blockflag.Output | (int)Blockflag.Drawrot ) );
            add_simple( Blockid.Expander, "Expander", Blocktype.Special, true, Blockflag.Input );
            add_simple( Blockid.Expander_open, "Expander_open", Blocktype.Special, true, Blockflag.Input );
            add_simple( Blockid.Cauldron, "Cauldron", Blocktype.Special, true );
            add_simple( Blockid.Electrolyzer, "Electrolyzer", Blocktype.Special, true, Blockflag.Drawrot );
            add_simple( Blockid.Jetpack, "Jetpack", Blocktype.Special, false );
            add_simple( Blockid.Chest, "Chest", Blocktype.Special, true, Blockflag.Drawrot );
            add_simple( Blockid.Sign, "Sign", Blocktype.Special, false, Blockflag.Drawrot );
            add_simple( Blockid.Catapult, "Catapult", Blocktype.Special, true, (Blockflag)( (int)Blockflag.Drawrot | (int)Blockflag.Input ) );
            add_simple( Blockid.Hatchery, "Hatchery", Blocktype.Special, false, Blockflag.Input );
            add_simple( Blockid.Resurrection, Blocktype.Normal );
            add_simple( Blockid.Transporter, Blocktype.Special );
            add_simple( Blockid.Podium, Blocktype.Normal );
            add_simple( Blockid.Switch, "Switch", Blocktype.Special, true, Blockflag.Output );
            add_simple( Blockid.Level, "Level", Blocktype.Special );

            add_simple( Blockid.Shop, "Shop", Blocktype.Special, true );
            add_simple( Blockid.Lurker, "Lurker", Blocktype.Tool );
            add_simple( Blockid.Lavaman, "Lavaman", Blocktype.Tool );
            add_simple( Blockid.Gateman, "Gateman", Blocktype.Tool );
            add_simple( Blockid.Icequeen, "Icequeen", Blocktype.Tool );
            add_simple( Blockid.Egg_Lavaman, "Egg Lavaman", Blocktype.Normal );
            add_simple( Blockid.Egg_Shadowman, "Egg Shadowman", Blocktype.Normal );
            add_simple( Blockid.Egg_Screamer, "Egg Screamer", Blocktype.Normal );
            add_simple( Blockid.Shadowman, "Shadowman", Blocktype.Tool );
            add_simple( Blockid.Screamer, "Screamer", Blocktype.Tool );
            add_simple( Blockid.Throwman, "Throwman", Blocktype.Tool );
            add_simple( Blockid.Dragon, "Dragon", Blocktype.Tool );
            add_simple( Blockid.Dragon_egg, Blocktype.Special );
            add_simple( Blockid.Balloon, "Balloon", Blocktype.Tool );
            add_simple( Blockid.Springray, "Springray", Blocktype.Tool );
            add_simple( Blockid.DuckBot, "DuckBot", Blocktype.Tool );
            add_simple( Blockid.AlienBot, "AlienBot", Blocktype.Tool );
            add_simple( Blockid.Blackhole, "Blackhole", Blocktype.Tool );
            add_simple( Blockid.CloneBot, "CloneBot", Blocktype.Tool );
            add_simple( Blockid.FishBot, "FishBot", Blocktype.Tool );
            add_simple( Blockid.Smooth, "Smooth", Blocktype.Tool );
            add_simple( Blockid.Transmog, "Transmog", Blocktype.Tool );
            add_simple( Blockid.Ball, "Ball", Blocktype.Tool );
            add_simple( Blockid.Coin, "Coin", Blocktype.Tool );
            add_simple( Blockid.Rockball, "Rockball", Blocktype.Tool );
            add_simple( Blockid.Fireball, "Fireball", Blocktype.Tool );
            add_simple( Blockid.Grenade, "Grenade", Blocktype.Tool );
            add_simple( Blockid.Guidewraith, "Guidewraith", Blocktype.Tool );
            add_simple( Blockid.Gastool, "Gastool", Blocktype.Tool );
            add_simple( Blockid.Hydrogen, "Hydrogen", Blocktype.Tool );
            add_simple( Blockid.Bullet, "Bullet", Blocktype.Tool );
            add_simple( Blockid.Empty_Bucket, "Empty Bucket", Blocktype.Tool );
            add_simple( Blockid.Water_Bucket, "Water Bucket", Blocktype.Tool );
            add_simple( Blockid.Lava_Bucket, "Lava Bucket", Blocktype.Tool );
            add_simple( Blockid.Diamond, "Diamond", Blocktype.Tool );
            add_simple( Blockid.Copper, "Copper", Blocktype.Tool );
            add_simple( Blockid.Iron, "Iron", Blocktype.Tool );

            add_simple( Blockid.No_Boots, "No Boots", Blocktype.Armor );
            add_simple( Blockid.Wooden_Boots, "Wooden Boots", Blocktype.Armor );
            add_simple( Blockid.Copper_Boots, "Copper Boots", Blocktype.Armor );
            add_simple( Blockid.Iron_Boots, "Iron Boots", Blocktype.Armor );
            add_simple( Blockid.Diamond_Boots, "Diamond Boots", Blocktype.Armor );

            add_simple( Blockid.No_Pants, "No Pants", Blocktype.Armor );
            add_simple( Blockid.Wooden_Pants, "Wooden Pants", Blocktype.Armor );
            add_simple( Blockid.Copper_Pants, "Copper Pants", Blocktype.Armor );
            add_simple( Blockid.Iron_Pants, "Iron Pants", Blocktype.Armor );
            add_simple( Blockid.Diamond_Pants, "Diamond Pants", Blocktype.Armor );

            add_simple( Blockid.No_Chestplate, "No Chestplate", Blocktype.Armor );
            add_simple( Blockid.Wooden_Chestplate, "Wooden Chestplate", Blocktype.Armor );
            add_simple( Blockid.Copper_Chestplate, "Copper Chestplate", Blocktype.Armor );
            add_simple( Blockid.Iron_Chestplate, "Iron Chestplate", Blocktype.Armor );
            add_simple( Blockid.Diamond_Chestplate, "Diamond Chestplate", Blocktype.Armor );

            add_simple( Blockid.Tree, "Tree", Blocktype.Special );
            add_simple( Blockid.Door, "Door", Blocktype.Special );
            add_simple( Blockid.Light, "Light", Blocktype.Special, true );
            add_simple( Blockid.Sensor, "Sensor", Blocktype.Special, false, Blockflag.Transparent );
            add_simple( Blockid.Wifi, "Wifi", Blocktype.Special, false, Blockflag.Output );
            add_simple( Blockid.Script, "Script", Blocktype.Special, false );

            add_simple( Blockid.Wand, "Wand", Blocktype.Tool );
            add_simple( Blockid.Freeze_Ray, Blocktype.Tool );
            add_simple( Blockid.Wooden_Sword, Blocktype.Tool );
            add_simple( Blockid.Wooden_Disrupter, Blocktype.Tool );
            add_simple( Blockid.Stone_Sword, Blocktype.Tool );
            add_simple( Blockid.Stone_Disrupter, Blocktype.Tool );
            add_simple( Blockid.Iron_Sword, Blocktype.Tool );
            add_simple( Blockid.Iron_Disrupter, Blocktype.Tool );
            add_simple( Blockid.Shotgun, Blocktype.Tool );
            add_simple( Blockid.Rifle, Blocktype.Tool );
            add_simple( Blockid.Diamond_Sword, Blocktype.Tool );
            add_simple( Blockid.Diamond_Disrupter, Blocktype.Tool );
            add_simple( Blockid.Select, "Select", Blocktype.Tool );
            add_simple( Blockid.Paste, "Paste", Blocktype.Tool );
            add_simple( Blockid.Eraser, "Eraser", Blocktype.Tool );
            add_simple( Blockid.Big_Eraser, "Big Eraser", Blocktype.Tool );
            add_simple( Blockid.Hover, "Hover", Blocktype.Tool );

            blocks[ 60 ].iswoody = true;  // branch
            blocks[ 61 ].iswoody = true;  // branch
            blocks[ 65 ].iswoody = true;  // branch
            blocks[ 66 ].iswoody = true;  // branch
            blocks[ 71 ].iswoody = true;  // branch
            blocks[ 70 ].iswoody = true;  // branch

            blocks[ 60 ].iswoody = true;  // done
                                          // wood, branch, leaves is all woody yes but not plank

            blocks[ 1 ].isdirty = true;
            blocks[ 14 ].isdirty = true;
            blocks[ 15 ].isdirty = true;
            blocks[ 26 ].isdirty = true;
            blocks[ 24 ].isdirty = true;
            blocks[ 23 ].isdirty = true;
            blocks[ 27 ].isdirty = true;
            blocks[ 56 ].isdirty = true;

            blocks[ 29 ].isrocky = true; // stone
            blocks[ 2 ].isrocky = true; // rock

            blocks[ 29 ].dig_speed = 2;    // stone
            blocks[ 2 ].dig_speed = 2;     // rock
            blocks[ 24 ].dig_speed = 0.4f;    // snow    
            blocks[ 23 ].dig_speed = 0.4f;    // lush
            blocks[ 1 ].dig_speed = 0.6f;    // dirt 
            blocks[ 14 ].dig_speed = 0.6f;    // grass
            blocks[ 15 ].dig_speed = 0.6f;    // lush  
            blocks[ 97 ].dig_speed = 20;    // boss 
            blocks[ 27 ].dig_speed = 0.27f;    // sand
            blocks[ 314 ].tool_speed = 0.6f;    // wooden
            blocks[ 315 ].tool_speed = 0.4f;   // stone
            blocks[ 316 ].tool_speed = 0.3f;    // iron
            blocks[ 317 ].tool_speed = 0.2f;     // diamond

            // These slots are filled before the blocks.txt files are read, so fill_gaps never
            // treats them as gaps. They all share one object, so a change made through any one of
            // them is seen through all of them.
            for ( int i = 999; i < Con.Maxblock; i++ ) {
                blocks[ i ] = blocks[ 86 ]; // any unassigned blockids will look like a blackberry bush
            }


            blocks[ 318 ].iscreature = true; // duck ;)
            blocks[ 326 ].iscreature = true; ;
            blocks[ 376 ].iscreature = true; ;
            blocks[ 375 ].iscreature = true; ;
            blocks[ 328 ].iscreature = true; ;
            blocks[ 327 ].iscreature = true; ;
            blocks[ 329 ].iscreature = true; ;
            blocks[ 319 ].iscreature = true; // screamer
            blocks[ 300 ].iscreature = true; // lurker
            blocks[ 306 ].iscreature = true; // lavaman
            blocks[ 311 ].iscreature = true; // throwman
            blocks[ 310 ].iscreature = true; // gateman
            blocks[ 308 ].iscreature = true; // dragon
            blocks[ 307 ].iscreature = true; // polarbear
            blocks[ 309 ].iscreature = true; // shadowman
            blocks[ 321 ].iscreature = true; // blackhole

            blocks[ 321 ].isweapon = true; // blackhole
            blocks[ 321 ].isprojectile = true; // blackhole

            blocks[ 330 ].isprojectile = true; // fireball
            blocks[ 331 ].isprojectile = true; // rockball
            blocks[ 332 ].isprojectile = true; // grenade
            blocks[ 333 ].isprojectile = true; // guidewraith
            blocks[ 373 ].isweapon = true;
            blocks[ 377 ].isweapon = true;

            // Every existing slot starts out dropping itself, by enum name. This overwrites drops
            // set earlier, which is why the exceptions below come after it. Projectiles marked
            // above also become weapons here.
            for ( int i = 0; i < 999; i++ ) {
                if ( blocks[ i ] != null ) {
                    blocks[ i ].seed = ( (Blockid)i ).ToString();
                    if ( blocks[ i ].isprojectile ) blocks[ i ].isweapon = true;
                }
            }

            // drop exceptions
            blocks[ 15 ].seed = "Dirt";
            blocks[ 26 ].seed = "Dirt";
            blocks[ 24 ].seed = "Snow";
            blocks[ 30 ].seed = "Stone";
            blocks[ 106 ].seed = "Coin";
            blocks[ 63 ].seed = "Air";

            blocks[ 29 ].hires = true;
            blocks[ 29 ].side_hires = true;
            blocks[ 14 ].hires = true;
            blocks[ 25 ].hires = true;
            blocks[ 14 ].side_hires = true;
            blocks[ 25 ].side_hires = true;
            blocks[ 1 ].hires = true;
            blocks[ 1 ].side_hires = true;


            blocks[ 29 ].seed = "Stone";
            // A drop can carry a count after a colon; seed() splits "Oak_plank:4" into the block
            // Oak_plank and the count 4.
            blocks[ 60 ].seed = "Oak_plank:4";
            blocks[ 65 ].seed = "Ice_plank:4";
            blocks[ 70 ].seed = "Elm_plank:4";

            blocks[ 7 ].seed = "Copper";
            blocks[ 5 ].seed = "Iron";
            blocks[ 6 ].seed = "Diamond";

            // Every block that names a plant sets that plant's drop to the block's own name. When
            // several blocks name the same plant, the one with the highest id wins, because later
            // writes overwrite earlier ones. A plant that names itself ends up dropping itself.
            for ( int i = 0; i < 999; i++ ) {
                if ( blocks[ i ] != null ) {
                    Blockid p = blocks[ i ].plant;
                    if ( p != Blockid.Air ) {
                        blocks[ (int)p ].seed = ( (Blockid)i ).ToString();
                    }
                }
            }

            // things that can get in the way of mouse target
            // redefine walkthru items here
            blocks[ 92 ].issolid = false;
            blocks[ 11 ].issolid = false;
            blocks[ 43 ].issolid = false;
            blocks[ 44 ].issolid = false;
            blocks[ 45 ].issolid = false;
            blocks[ 98 ].issolid = false;
            blocks[ 100 ].issolid = false;
            blocks[ 53 ].issolid = false;

            // make sure nohold!!!
            blocks[ 63 ].nohold = true;
            blocks[ 68 ].nohold = true;
            blocks[ 73 ].nohold = true;
            blocks[ 82 ].nohold = true;
            blocks[ 240 ].nohold = true;
            blocks[ 86 ].nohold = true;
            blocks[ 250 ].nohold = true;

            blocks[ 106 ].isgadget = true;
            blocks[ 91 ].isgadget = true;
            blocks[ 89 ].isgadget = true;
            blocks[ 92 ].isgadget = true;
            blocks[ 364 ].isgadget = true;
            blocks[ 21 ].isgadget = true;
            blocks[ 22 ].isgadget = true;

            // this makes the tiles display small versions at the bottom of the
            // screen all in trees now make sure it was ok before
            set_texturelist( Blockid.Lush, "grasssm,lushsm_top" ); // base ligh
            set_texturelist( Blockid.LushSm, "grasssm,lushsm_top" ); // base light

            set_texturelist( Blockid.Grass, "grasssm,grasssm_top" ); // added right colour grass is bright
            set_texturelist( Blockid.Dirt, "grasssm,grasssm" ); // added right colour grass is dark

            set_texturelist( Blockid.Rose_petals, "rose" );
            set_texturelist( Blockid.Raw_duck, "raw_duck" );
            set_texturelist( Blockid.DuckalOrange, "duckalorange" );
            set_texturelist( Blockid.Magic_Feather, "magic_feather" );
            set_texturelist( Blockid.Invisibility, "invisibility" );
            set_texturelist( Blockid.Glider, "glider" );

            set_texturelist( Blockid.Egg_Lavaman, "icon_lavaman" );
            set_texturelist( Blockid.Egg_Screamer, "icon_screamer" );
            set_texturelist( Blockid.Egg_Shadowman, "icon_shadowman" );
            set_texturelist( Blockid.Rose_seeds, "blackberry_seeds" );
            set_texturelist( Blockid.Orange_seeds, "blackberry_seeds" );

            set_texturelist( Blockid.Dragon_egg, "icon_dragon" );

            // Gives woody blocks a dig speed of 1.6. The classification loop below runs later: a
            // woody block that passes its entry test becomes planty and gets 0.4, and clearing
            // isplanty for trunks and planks afterwards does not restore 1.6.
            for ( int i = 0; i < 999; i++ ) {
                Blockid bid = (Blockid)i;
                if ( blocks[ i ] != null ) {

                    Blockdef b = blocks[ i ];
                    if ( iswoody( bid ) ) b.dig_speed = 1.60f; // woody items dig faster even if its the wrong kind of tool
                }
            }

            blocks[ 351 ].isweapon = true;
            blocks[ 352 ].isweapon = true;
            blocks[ 353 ].isweapon = true;
            blocks[ 363 ].isweapon = true;
            blocks[ 365 ].isweapon = true;
            blocks[ 319 ].iscreature = true;
            // The classification loop can set isblock back to true, because it assigns true
            // whenever none of the four other categories apply.
            blocks[ 18 ].isblock = false;

            // make some decorative defaults as the drop item from blocks
            for ( int i = 0; i < 999; i++ ) {
                Blockid bid = (Blockid)i;
                if ( blocks[ i ] != null ) {
                    Blockdef b = blocks[ i ];
                    if ( b.isdefined && !b.iscreature && !b.isprojectile ) {
                        if ( b.type!=Blocktype.Normal ) {
                            // Anything that is not of the Normal type becomes walk-through, which
                            // adds to the fixed walkthru list above.
                            b.issolid = false; // seems to works fine
                        }
                        if ( isaxe( bid ) ) b.ismadeof = true;
                        if ( issword( bid ) ) b.ismadeof = true;
                        if ( isshovel( bid ) ) b.ismadeof = true;
                        if ( ispick( bid ) ) b.ismadeof = true;

                        // Swords and disrupters (ismadeof) hold one per slot.
                        if ( b.ismadeof ) {
                            b.nostack = true;
                        }

                        if ( bid == Blockid.Glider ) b.nostack = true;
                        if ( bid == Blockid.Hover ) b.nostack = true;
                        if ( bid == Blockid.Invisibility ) b.nostack = true;
                        if ( bid == Blockid.Smooth ) b.nostack = true;
                        if ( bid == Blockid.Jetpack ) {
                            b.nostack = true;
                            b.isgadget = true;
                        }
                        if ( bid == Blockid.Shotgun ) {
                            b.nostack = true;
                            b.isweapon = true;
                        }
                        if ( bid == Blockid.Rifle ) {
                            b.nostack = true;
                            b.isweapon = true;
                        }

                        if ( b.iswoody ) b.isplanty = true;
                        if ( (b.flag & (int)Blockflag.Flower) > 0 ) b.isplanty = true;         // flower has flag
                        if ( (b.flag & (int)Blockflag.Flower2d) > 0 ) b.isplanty = true;     // flower2d has flag
                        if ( (b.flag & (int)Blockflag.Input) > 0 ) b.isgadget = true;
                        if ( (b.flag & (int)Blockflag.Output) > 0 ) b.isgadget = true;
                        if ( b.type == Blocktype.Special ) b.isgadget = true;           // special type must be gadget
                        if ( b.type == Blocktype.Tool ) b.isgadget = true;           // tool type must be gadget
                        if ( b.type == Blocktype.Tool ) b.isgadget = true;
                        if ( iswand( bid ) ) b.isweapon = true;       // the Pink Wand is a weapon
                        if ( issword( bid ) ) b.isweapon = true;       // Swords
                        if ( b.type == Blocktype.Armor ) b.isweapon = true;          // armor are weapons
                        if ( b.type == Blocktype.Food ) b.isplanty = true;           // food must be planty
                        // This runs after the gadget rules above, so a Tool-type weapon ends as a
                        // weapon only. Airlock and Oxygen are set below this line, so their gadget
                        // flag stays.
                        if ( b.isweapon ) b.isgadget = false;   // its a weapon not a gadget ffs
                        if ( isseed( bid ) ) b.isplanty = true;       // seed is planty

                        // Planty blocks get 0.4 as their base dig speed in dig_speed.
                        if ( b.isplanty ) b.dig_speed = 0.4f;   // can destroy planty stuff quick

                        if ( iswood( bid ) ) b.isplanty = false;        // exception to is plant
                        if ( isplank( bid ) ) b.isplanty = false;   // exception to is plant

                        if ( bid == Blockid.Airlock ) b.isgadget = true;   // exception
                        if ( bid == Blockid.Oxygen ) b.isgadget = true;   // exception

                        // Eggs become creatures here, after the loop's entry test, so they are
                        // still classified by the rules above and are kept out of isblock below.
                        if ( isegg( bid ) ) b.iscreature = true;     // exception
                        if ( isegg( bid ) ) b.iscreature = true;     // exception
                        if ( bid == Blockid.Stick ) b.isweapon = true;           // exception

                        if ( issword( bid ) ) b.nostack = true;   // can only hold 1 sword
                        if ( isdisrupter( bid ) ) b.nostack = true;   // can only hold 1 pick
                        if ( isgun( bid ) ) b.nostack = true;   // can only hold 1 gun

                        // lastly bring editor into line 
                        if ( !b.isplanty &&
                     !b.isgadget &&
                     !b.iscreature &&
                     !b.isweapon ) {
                            b.isblock = true;
                        }

                    }
                }
            }

            // These overrides come after the classification loop, so the loop cannot undo them.
            blocks[ 107 ].isgadget = true;
            blocks[ 11 ].isgadget = true;
            blocks[ 43 ].isgadget = true;

            blocks[ 22 ].isblock = false;
            blocks[ 46 ].isblock = false;
            blocks[ 21 ].isplanty = false;
            blocks[ 22 ].isplanty = false;

            blocks[ 361 ].nostack = true;
            blocks[ 360 ].nostack = true;
            blocks[ 361 ].inhand2d = true;
            blocks[ 360 ].inhand2d = true;
            blocks[ 359 ].inhand2d = true;
            blocks[ 333 ].inhand2d = true;
            blocks[ 370 ].inhand2d = true;
            blocks[ 369 ].inhand2d = true;
        }

        /// <summary>
        /// Makes loadall a one-time operation; a second call returns at once, even if the table has
        /// changed since.
        /// </summary>
        static bool doneall = false;
        /// <summary>
        /// Loads each block's textures first, because the see-through pass reads the top and side
        /// indices they produce. It then registers icons and a fixed set of textures with Mtexture,
        /// loads growth frames for blocks with ngrow above 0, and finally runs Tlist.load.
        /// </summary>
        public static void loadall() {
            if ( doneall ) return;
            doneall = true;
            Loger.log( "Loading textures for blocks - Number of 'normal' blocks is {0}", 250 );
            for ( int i = 0; i < Con.Maxblock; i++ ) {

                // Only definitions that report needtex load here. Slots that share one Blockdef
                // see its needtex result after the first load.
                if ( blocks[ i ] != null && blocks[ i ].needtex ) {
                    blocks[ i ].loadtex(); // normally at runtime
                }
            }
            Loger.log( "Finished loading basic textures" );

            for ( int i = 0; i < Con.Maxblock; i++ ) {
                if ( blocks[ i ] != null ) {
                    if ( isseethru( (Blockid)i ) ) {
                        // Marks the texture objects themselves, so a texture shared with a block
                        // that is not see-through is marked as well.
                        textures[ blocks[ i ].top ].isseethru = true;
                        textures[ blocks[ i ].side ].isseethru = true;
                    }
                }
            }

            for ( int i = 0; i < Con.Maxblock; i++ ) {
                if ( blocks[ i ] != null ) {
                    Blockdef b = blocks[ i ];
                    if ( b.hasicon() ) {
                        string fname = b.iconfile();
                        // These go to Mtexture's own registry, not to this class's textures array.
                        Mtexture.findadd( fname ); // well put then somewhere
                    }
                }
            }

            // Fixed textures that no block definition names. draw_tool looks up gunbarrel and the
            // material_ files by name, and material_block matches the prefix that block_name gives
            // non-tool ids.
            Mtexture.findadd( "blocks/bubble_top.png" );
            Mtexture.findadd( "blocks/cauldron_top.png" );
            Mtexture.findadd( "blocks/cauldron_on.png" );
            Mtexture.findadd( "blocks/parchement.png" );
            Mtexture.findadd( "blocks/duck_skin.png" );
            Mtexture.findadd( "blocks/duck_flame.png" );
            Mtexture.findadd( "blocks/duck_face.png" );
            Mtexture.findadd( "blocks/fish1.png" );
            Mtexture.findadd( "blocks/fish2.png" );
            Mtexture.findadd( "blocks/clonebot.png" );
            Mtexture.findadd( "blocks/clonebot_empty.png" );
            Mtexture.findadd( "blocks/flash.png" );
            Mtexture.findadd( "blocks/flame1.png" );

            Mtexture.findadd( "blocks/material_diamond.png" );
            Mtexture.findadd( "blocks/material_stone.png" );
            Mtexture.findadd( "blocks/material_iron.png" );
            Mtexture.findadd( "blocks/material_copper.png" );
            Mtexture.findadd( "blocks/material_wooden.png" );
            Mtexture.findadd( "blocks/material_block.png" );
            Mtexture.findadd( "blocks/material_big.png" );

            Mtexture.findadd( "blocks/springray.png" );
            Mtexture.findadd( "blocks/gunbarrel.png" );
            Mtexture.findadd( "blocks/expander_base.png" );


            // because the grow textures are not simple one block/one texture we need to load them separately as necessary
            Loger.log( "Loading textures loadgrow" );
            for ( int i = 0; i < Con.Maxblock; i++ ) {
                if ( blocks[ i ] != null && blocks[ i ].ngrow > 0 ) {
                    blocks[ i ].loadgrow();
                }
            }
            Loger.log( "Loading textures tlist.load" );
            Tlist.load();
            Loger.log( "Loading textures for blocks... now icons" );


            Loger.log( "Loading textures for blocks... done" );
        }
        /// <summary>
        /// Either see-through bit qualifies, and Script does as well, even without flags.
        /// </summary>
        public static bool isseethru( Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Transparent ) > 0 ) return true;
            if ( ( flag & (int)Blockflag.Translucent ) > 0 ) return true;
            if ( x == Blockid.Script ) return true;

            return false;
        }
        public static bool isxray( Blockid x ) {
            return blocks[ (int)x ].isxray;
        }
        /// <summary>
        /// Tests the Translucent bit only; a block with only the Transparent bit returns false.
        /// </summary>
        public static bool istranslucentonly( Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Translucent ) > 0 ) return true;
            return false;
        }
        public static bool istransparent_notused( Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Transparent ) > 0 ) return true;
            return false;
        }
        public static bool drawrot( Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Drawrot ) > 0 ) return true;
            return false;
        }

        public static bool iscreature( Blockid x ) {
            return blocks[ (int)x ].iscreature;
        }

        public static bool isbreeze( Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Flower ) > 0 ) return true;
            if ( ( flag & (int)Blockflag.Flower2d ) > 0 ) return true;
            return false;
        }
        /// <summary>
        /// Inventory categories for build_stack; any type string it does not recognise falls back
        /// to blocks.
        /// </summary>
        enum Etype { gadgets, weapons, blocks, creatures, plants, decorations };

        /// <summary>
        /// Returns an array of exactly 90 slots, filled from index 0 in id order, with nulls after
        /// the last match. The scan stops once 90 stacks are made, and covers ids 0 to 998 only.
        /// "tools" selects the weapons category.
        /// </summary>
        public static Stack[] build_stack( string type ) {
            Etype etype = Etype.blocks;

            if ( type == "tools" ) etype = Etype.weapons;
            if ( type == "gadgets" ) etype = Etype.gadgets;
            if ( type == "creatures" ) etype = Etype.creatures;
            if ( type == "plants" ) etype = Etype.plants;
            if ( type == "decorations" ) etype = Etype.decorations;

            int maxn = 90; // number of possible
            Stack[] result = new Stack[ maxn ];
            int n = 0;

            int i;
            for ( i = 0; i < 999; i++ ) {
                Blockid bid = (Blockid)i;
                if ( blocks[ i ] != null ) {
                    Blockdef b = blocks[ i ];
                    if ( b.isdefined && !b.nohold )
                    {
                        // A continue inside this switch skips to the next id of the for loop, so
                        // the stack is not added.
                        switch ( etype ) {
                            case Etype.decorations:
                                if ( !b.isdecoration ) continue;
                                break;
                            case Etype.blocks:
                                if ( !b.isblock ) continue;
                                if ( b.isdecoration ) continue;
                                if ( issmooth( bid ) ) continue;
                                // Drops slots whose Blockdef belongs to a different id, such as
                                // gaps filled by fill_gaps, so a shared definition appears only
                                // once in the blocks list.
                                if ( b.me != bid ) continue;
                                break;
                            case Etype.creatures:
                                if ( !b.iscreature ) continue;
                                break;
                            case Etype.plants:
                                if ( !b.isplanty ) continue;
                                break;
                            case Etype.gadgets:
                                if ( !b.isgadget ) continue;
                                if ( isaxe( bid ) ) continue;
                                if ( isshovel( bid ) ) continue;
                                if ( ispick( bid ) ) continue;
                                if ( b.isplanty ) continue;
                                break;
                            case Etype.weapons:
                                // A block is listed as a weapon if it has isweapon or is a
                                // disrupter; isaxe and isshovel never match.
                                if ( !b.isweapon && !( isaxe( bid ) ) && !( isshovel( bid ) ) && !( ispick( bid ) ) ) continue;
                                break;
                        }


                        result[ n++ ] = new Stack( (Blockid)i, maxstack( bid ), true );
                        if ( n >= maxn ) break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Checked in order snow, wood, grass, so a block that matches several categories gets the
        /// first match; anything else uses the generic place sound.
        /// </summary>
        public static string place_sound( Blockid bid ) {
            if ( issnowy( bid ) ) return "sounds/walk_snow.wav";
            if ( iswoody( bid ) ) return "sounds/walk_wood.wav";
            if ( isdirty( bid ) ) return "sounds/walk_grass.wav";
            return "sounds/place.wav";
        }

        /// <summary>
        /// Rock is tested first and is also the fallback, so unmatched blocks sound like rock.
        /// </summary>
        public static string walk_sound( Blockid bid ) {
            if ( isrocky( bid ) ) return "sounds/walk_rock.wav";
            if ( iswater( bid ) ) return "sounds/walk_water.wav";
            if ( islava( bid ) ) return "sounds/walk_lava.wav";
            if ( issnowy( bid ) ) return "sounds/walk_snow.wav";
            if ( iswoody( bid ) ) return "sounds/walk_wood.wav";
            if ( isdirty( bid ) ) return "sounds/walk_grass.wav";
            return "sounds/walk_rock.wav";
        }

        /// <summary>
        /// Returns the text before the first underscore, or else before the first space, so "Oak
        /// Branch" gives "Oak". A name with neither is logged, and Substring then throws
        /// ArgumentOutOfRangeException for the length of -1.
        /// </summary>
        public static string treetype(Blockid x ) {
            Blockdef bd = blocks[ (int)x ];
            // find the first _
            int n = bd.name.IndexOf( "_" );
            if ( n < 0 ) n = bd.name.IndexOf( " " );
            if ( n < 0 ) {
                Loger.log( "Unknown treetype {0}", bd.name );
            }
            return bd.name.Substring( 0, n );
        }

        public static bool istoggle(Blockid x ) {
            if ( x == Blockid.Door ) return true;

            return false;
        }

        /// <summary>
        /// Same test as isplant: the Flower or Flower2d bit.
        /// </summary>
        public static bool isgrow(Blockid x ) {
            return isflower( x ) || isflower2d( x );
        }

        /// <summary>
        /// Anything dirty, rocky or snowy counts as soil.
        /// </summary>
        public static bool issoil(Blockid x ) {
            if ( isdirty( x ) ) return true;
            if ( isrocky( x ) ) return true;
            if ( issnowy( x ) ) return true;
            return false;
        }

        public static bool isseed(Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Seed ) > 0 ) return true;
            return false;
        }
        // we can ask a seed what it grows into
        public static Blockid plant(Blockid x ) {
            return blocks[ (int)x ].plant;
        }
        /// <summary>
        /// Parses the drop string. "Oak_plank:4" sets n to 4 and looks up "Oak_plank"; without a
        /// colon n stays 1. The test is i &gt; 0, so a colon at position 0 is not treated as a
        /// count. An unknown name comes back from findname as Air.
        /// </summary>
        public static Blockid seed( Blockid x, out int n ) {
            n = 1;
            string seedname = blocks[ (int)x ].seed;
            int i = seedname.IndexOf(':');
            if ( i > 0 ) {
                n = clib.atoi( seedname.Substring( i + 1 ) );
                seedname = seedname.Substring( 0, i );
            }
            return findname( seedname );
        }

        public static bool isbranch(Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Branch ) > 0 ) return true;
            return false;
        }
        // flower 3d
        public static bool isflower(Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Flower ) > 0 ) return true;
            return false;
        }
        public static bool isflower2d(Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Flower2d ) > 0 ) return true;
            return false;
        }
        public static bool isleaves(Blockid x ) {
            int flag = blocks[ (int)x ].flag;
            if ( ( flag & (int)Blockflag.Leaves ) > 0 ) return true;
            return false;
        }
        /// <summary>
        /// Only the side block is tested: nothing can attach to any flower, and newblock is not
        /// consulted.
        /// </summary>
        public static bool can_attach(Blockid side, Blockid newblock ) {
            if ( isflower( side ) ) return false;
            if ( isflower2d( side ) ) return false;


            return true;
        }
        public static bool placeattach( Blockid x ) {
            if ( x == Blockid.Switch ) return true;
            if ( x == Blockid.Light ) return true;
            return false;
        }
        /// <summary>
        /// Matches words in the lowercased enum name, in the order diamond, iron, copper, stone,
        /// wood, so the first word found wins. Wooden_Sword gives 50, Iron_ore gives 250 and
        /// Stone_Disrupter gives 100. Rifle and Shotgun are reached only because their names
        /// contain none of these words; anything else gets 40.
        /// </summary>
        public static int get_life(Blockid bid ) {
            string name = bid.ToString().ToLower();
            if ( name.Contains( "diamond" ) ) return 1000;
            if ( name.Contains( "iron" ) ) return 250;
            if ( name.Contains( "copper" ) ) return 150;
            if ( name.Contains( "stone" ) ) return 100;
            if ( name.Contains( "wood" ) ) return 50;

            if ( bid == Blockid.Rifle ) return 300;
            if ( bid == Blockid.Shotgun ) return 200;
            return 40;
        }
        /// <summary>
        /// Shield points per piece. A full set adds up to 100 for diamond (50+25+25), 70 for iron,
        /// 50 for copper and 30 for wooden. The No_ pieces and any other ids give 0.
        /// </summary>
        public static int get_shield(Blockid bid ) {
            if ( bid == Blockid.Diamond_Chestplate ) return 50;
            if ( bid == Blockid.Diamond_Boots ) return 25;
            if ( bid == Blockid.Diamond_Pants ) return 25;
            if ( bid == Blockid.Iron_Chestplate ) return 40;
            if ( bid == Blockid.Iron_Boots ) return 15;
            if ( bid == Blockid.Iron_Pants ) return 15;
            if ( bid == Blockid.Copper_Chestplate ) return 30;
            if ( bid == Blockid.Copper_Boots ) return 10;
            if ( bid == Blockid.Copper_Pants ) return 10;
            if ( bid == Blockid.Wooden_Chestplate ) return 20;
            if ( bid == Blockid.Wooden_Boots ) return 5;
            if ( bid == Blockid.Wooden_Pants ) return 5;
            return 0;
        }
        public static bool exists(Blockid bid ) {
            if ( blocks[ (int)bid ] == null ) return false;
            return true;
        }
        public static int get_price(Blockid bid ) {
            return 10;
        }
        /// <summary>
        /// Swords and guns have fixed values; every other id, bare hands included, gives 1.
        /// </summary>
        public static int get_hit(Blockid bid ) {
            if ( bid == Blockid.Diamond_Sword ) return 11;
            if ( bid == Blockid.Iron_Sword ) return 8;
            if ( bid == Blockid.Stone_Sword ) return 6;
            if ( bid == Blockid.Wooden_Sword ) return 5;
            if ( bid == Blockid.Shotgun ) return 12;
            if ( bid == Blockid.Rifle ) return 7;
            return 1;
        }

        public static bool place3d( Blockid x ) {
            if ( x == Blockid.Expander ) return true;
            if ( x == Blockid.Catapult ) return true;
            if ( isbranch( x ) ) return true;

            return false;
        }

        /// <summary>
        /// Uses the side index as the block's default texture; get_texture falls back to this.
        /// </summary>
        public static Mtexture texture(Blockid blockid ) {
            return textures[ blocks[ (int)blockid ].side ];
        }

        /// <summary>
        /// growtex is filled by loadgrow in loadall, only for blocks with ngrow above 0.
        /// </summary>
        public static Mtexture growtexture(Blockid blockid, int id ) {
            return blocks[ (int)blockid ].growtex[ id ];
        }

        public static Mtexture texturetop(Blockid blockid ) {
            return textures[ blocks[ (int)blockid ].top ];
        }
        public static float fullsize(Blockid blockid ) {
            return blocks[ (int)blockid ].fullsize;
        }

        /// <summary>
        /// Not symmetric: issame(Water, Water2) is true because me is Water2, but issame(Water2,
        /// Water) is false because Water matches only itself. Lava works the same way.
        /// </summary>
        public static bool issame( Blockid blockid, Blockid me ) {
            if ( me == blockid ) return true;
            if ( me == Blockid.Water2 ) {
                if ( blockid == Blockid.Water ) return true;
                if ( blockid == Blockid.Water2 ) return true;
            }
            if ( me == Blockid.Lava2 ) {
                if ( blockid == Blockid.Lava ) return true;
                if ( blockid == Blockid.Lava2 ) return true;
            }
            return false;
        }

        /// <summary>
        /// Only opaque, non-smooth Normal blocks are dark; an unset slot is not dark.
        /// </summary>
        public static bool isdark(Blockid blockid ) {
            if ( blocks[ (int)blockid ] == null )
                return false;
            if ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Translucent ) > 0 )
                return false;
            if ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Transparent ) > 0 )
                return false;
            if ( ( blocks[ (int)blockid ].flag & (int)Blockflag.Smooth ) > 0 )
                return false;

            if ( blocks[ (int)blockid ].type == Blocktype.Normal )
                return true;
            return false;
        }
        /// <summary>
        /// Light and both lava forms by id, then the islight field from blocks.txt.
        /// </summary>
        public static bool islight( Blockid blockid ) {
            if ( blockid == Blockid.Light ) return true;
            if ( blockid == Blockid.Lava ) return true;
            if ( blockid == Blockid.Lava2 ) return true;
            return blocks[ (int)blockid ].islight;
        }
        public static bool ishidden(Blockid bid ) {
            if ( bid == Blockid.Script ) return true;
            return false;
        }
        /// <summary>
        /// Everything except Air and flowers counts as waterproof, water included.
        /// </summary>
        public static bool iswaterproof(Blockid bid ) {
            if ( bid == Blockid.Air ) return false;
            if ( isplant( bid ) ) return false;
            return true;
        }

        // returns true if some arbitrary wildcard matching is used
        public static bool matches( Blockid bidwild, Blockid bid ) {
            if ( bidwild == bid ) return true;
            if ( bidwild == Blockid.Wooden ) {
                if ( bid == Blockid.Oak_wood ) return true;
                if ( bid == Blockid.Ice_wood ) return true;
                if ( bid == Blockid.Elm_wood ) return true;

                if ( bid == Blockid.Oak_plank ) return true;
                if ( bid == Blockid.Ice_plank ) return true;
                if ( bid == Blockid.Elm_plank ) return true;
            }

            if ( bidwild == Blockid.Plank ) {
                if ( bid == Blockid.Oak_plank ) return true;
                if ( bid == Blockid.Ice_plank ) return true;
                if ( bid == Blockid.Elm_plank ) return true;
            }


            return false;
        }

        public static bool matches( Blockid bid, string name ) {
            // Matches against the lowercased rootname from name(), so the pattern should be
            // written in lower case.
            if ( Blockdb.name( bid ).WildcardMatch( name, false ) ) return true;
            return false;
        }

        public static bool isplant(Blockid bid ) {
            if ( isflower( bid ) ) return true;
            if ( isflower2d( bid ) ) return true;
            return false;
        }

        public static bool issolid(Blockid blockid ) {
            // An unset slot counts as solid.
            if ( blocks[ (int)blockid ] == null ) return true; // not yet loaded block
            return blocks[ (int)blockid ].issolid;
        }

        /// <summary>
        /// Case-insensitive scan of rootnames over every slot; the first match wins. A definition
        /// that also fills a lower-indexed slot therefore resolves to that lower index. Returns Air
        /// when nothing matches.
        /// </summary>
        public static Blockid findname(string name ) {
            int i = 0;
            foreach ( Blockdef bdef in blocks ) {
                if ( bdef != null ) {
                    if ( bdef.rootname().Equals( name, StringComparison.OrdinalIgnoreCase ) ) return (Blockid)i;
                }
                i++;
            }
            return Blockid.Air;
        }
        /// <summary>
        /// Loads the block's model file on first use and caches it on the Blockdef, so later calls
        /// reuse it. The file name comes from the shape value with its .obj ending handled by
        /// clib.trim_ext, placed under models/, then passed through Util.map_file.
        /// </summary>
        public static OModel get_model( Blockid bid ) {
            if ( blocks[ (int)bid ].model == null ) {
                string fname5 = string.Format( "models/{0}.obj", clib.trim_ext( blocks[ (int)bid ].shape, ".obj" ) );
                fname5 = Util.map_file( fname5 );
                blocks[ (int)bid ].model = ReadObj.read_static( fname5, 1f, bid, blocks[ (int)bid ].tscale );
            }
            return blocks[ (int)bid ].model;
        }

        public static int findadd( string fname ) {
            return findadd( fname, false );
        }

        /// <summary>
        /// Returns the index of an existing entry whose fname equals the lowercased name part of
        /// fname; otherwise it gets the texture from Mtexture.findadd and appends it at ntextures.
        /// hires matters only on first add: a later call for the same file returns the existing
        /// entry, whatever hires it was created with.
        /// </summary>
        public static int findadd( string fname, bool hires ) {
            int i;
            string fname1;
            fname1 = fname.name_only().ToLower();

            for ( i = 0; i < ntextures; i++ )
                if ( textures[ i ].fname == fname1 ) return i;

            Mtexture t = Mtexture.findadd( fname, hires );
            textures[ ntextures++ ] = t;
            Loger.log( "findadd: created texture {0} {1}", ntextures - 1, fname, t.fname );
            return ntextures - 1;
        }

        /// <summary>
        /// Draws handle, crossguard and blade in that order, each placed by the matrix set just
        /// before it. The handle uses the plank texture and the blade uses the material texture.
        /// The closing Identity leaves no offset in place for the next draw.
        /// </summary>
        private static void draw_sword(Shape shape, Mtexture material, DayLight light ) {

            shape.draw_mtexture( Tname.plank );
            shape.draw_box( 0.04f, 0.15f, 0.04f, light );
            shape.addmatrix( Matrix4.CreateTranslation( new Vector3( 0.0f, 0.15f, -0.075f ) ) );

            shape.draw_box( 0.04f, 0.02f, 0.15f, light );
            shape.addmatrix( Matrix4.CreateTranslation( new Vector3( 0.025f, 0.45f, 0.005f ) ) );

            shape.draw_wedge( 0.04f, 0.6f, 0.01f, 0.6f, 0.04f, material, light );
            shape.addmatrix( Matrix4.Identity );
        }
        private static void draw_gun(Shape shape, Mtexture material, DayLight light ) {
            // A tilt of 0.4π radians, which is 72 degrees about the X axis, before the barrel
            // wedge is drawn.
            shape.addmatrix( Matrix4.CreateRotationX( (float)Math.PI * 0.4f ) );
            shape.draw_wedge( 0.04f, 0.6f, 0.01f, 0.6f, 0.04f, material, light );
            shape.addmatrix( Matrix4.Identity );
        }

        /// <summary>
        /// Picks the first matching kind (flat in-hand, gun, wand, sword, disrupter) and returns
        /// after drawing it; anything else is drawn as a small cube with its side texture. The
        /// material is the text before the first underscore of block_name. For a tool named
        /// "iron_sword", j is 4, mat is "iron" and the file is blocks/material_iron.png. A name
        /// without an underscore, or with one at position 0, keeps "wooden".
        /// </summary>
        public static void draw_tool(Shape shape, Item item, DayLight light ) {
            Blockid bid = item.blockid;
            string name = block_name( bid );

            int j = name.IndexOf( '_' );
            string mat = "wooden";
            if ( j>0 ) mat = name.Substring( 0, j );
            string fname = string.Format( "blocks/material_{0}.png", mat );

            // The flat rectangle is moved down by 0.1 and is 0.3 in size. This branch runs first,
            // so Select, Paste and food items never reach the tool shapes below.
            if ( inhand2d( bid ) ) {
                shape.draw_mtexture( texture( bid ) );
                Matrix4 z3 = Matrix4.Identity;
                z3 *= Matrix4.CreateTranslation( new Vector3( 0.0f, -0.1f, 0.0f ) );
                shape.addmatrix( z3 );
                shape.draw_rectangle( 0.3f, light );
                return;
            }
            if ( isgun( bid ) ) {
                Mtexture gun = Mtexture.findadd( "blocks/gunbarrel.png" );
                draw_gun( shape, gun, light );
                return;
            }

            if ( iswand( bid ) ) {
                shape.draw_mtexture( Tname.wand );
                shape.draw_box( 0.05f, 0.6f, 0.05f, light );
                return;
            }


            if ( issword( bid ) ) {
                Mtexture material2 = Mtexture.findadd( fname );
                draw_sword( shape, material2, light );
                return;
            }
            if ( ispick( bid ) ) {
                Mtexture material5 = Mtexture.findadd( fname );
                shape.draw_mtexture( material5 );
                shape.draw_wedge( 0.3f, 0.3f, 0.15f, 0.15f, 0.4f, material5, light );
                Matrix4 m5 = Matrix4.Identity;
                m5 *= Matrix4.CreateTranslation( new Vector3( 0.025f, 0.525f, 0.025f ) );
                shape.addmatrix( m5 );
                shape.addmatrix( Matrix4.Identity );
                return;
            }

            if ( ispick( bid ) ) {
                Mtexture material3 = Mtexture.findadd( fname );

                shape.draw_mtexture( Tname.plank );
                shape.draw_box( 0.05f, 0.5f, 0.05f, light );

                Matrix4 z1 = Matrix4.Identity;
                z1 *= Matrix4.CreateTranslation( new Vector3( 0.025f, 0.525f, 0.025f ) );
                shape.addmatrix( z1 );
                shape.draw_wedge( 0.2f, 0.05f, 0.05f, 0.05f, 0.3f, material3, light );

                z1 = Matrix4.Identity;
                z1 *= Matrix4.CreateRotationY( 3.1415927f );
                z1 *= Matrix4.CreateTranslation( new Vector3( 0.025f, 0.525f, 0.025f ) );
                shape.addmatrix( z1 );
                shape.draw_wedge( 0.2f, 0.05f, 0.05f, 0.05f, 0.3f, material3, light );

                shape.addmatrix( Matrix4.Identity );
                return;
            }
            if ( isaxe( bid ) ) {
                Mtexture material4 = Mtexture.findadd( fname );

                shape.draw_mtexture( Tname.plank );
                shape.draw_box( 0.05f, 0.5f, 0.05f, light );

                shape.addmatrix( Matrix4.CreateTranslation( new Vector3( 0.025f, 0.525f, -0.035f ) ) );
                shape.draw_wedge( 0.2f, 0.2f, 0.01f, 0.2f, 0.3f, material4, light );
                shape.addmatrix( Matrix4.Identity );
                return;
            }

            if ( isshovel( bid ) ) {
                Mtexture material2 = Mtexture.findadd( fname );
                shape.draw_mtexture( Tname.plank );
                shape.draw_box( 0.05f, 0.51f, 0.05f, light );


                Matrix4 z2 = Matrix4.Identity;
                z2 *= Matrix4.CreateRotationX( -(float)Math.PI / 2 );
                z2 *= Matrix4.CreateTranslation( new Vector3( 0.0f, 0.5f, 0.02f ) );
                shape.addmatrix( z2 );
                shape.draw_wedge( 0.3f, 0.02f, 0.3f, 0.01f, 0.3f, material2, light );
                shape.addmatrix( Matrix4.Identity );
                return;
            }

            // Fallback for any held id that matched no branch above: a 0.15 cube with the block's
            // side texture.
            shape.draw_mtexture( texture( bid ) );
            shape.draw_box( 0.15f, 0.15f, 0.15f, light );
            return;

        }


        /// <summary>
        /// Used by issword for its scan. As a static field initializer it is set before any static
        /// method runs.
        /// </summary>
        public static Blockid[] list_swords = new Blockid[]
                                              {
            Blockid.Wooden_Sword, Blockid.Stone_Sword, Blockid.Iron_Sword, Blockid.Diamond_Sword };

        /// <summary>
        /// Used by ispick; holds the same four ids that isdisrupter compares one by one.
        /// </summary>
        public static Blockid[] list_picks = new Blockid[]
                                              {
            Blockid.Wooden_Disrupter, Blockid.Stone_Disrupter, Blockid.Iron_Disrupter, Blockid.Diamond_Disrupter };

    }
}
