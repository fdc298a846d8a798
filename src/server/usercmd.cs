/*
 * Serves one client connection on the server. do_cmd parses each incoming text line into a ProCmd
 * and passes it, by command name, to a handler that reads or changes the shared World and this
 * connection's Player. Login keeps the verified score. Join and setrealm choose the world, then
 * create the player and set its access flags through cmd_join_rest; most other handlers expect
 * world and player to be set already. Chunks and queued commands collect in UserQue and are
 * flushed by server_send, which also closes the link once closing is set, while send writes
 * immediate replies straight to the UserService link.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using JalranoLib;
using OpenTK;

namespace balls.server
{
    /// <summary>
    /// A lot of code for handling input from the client, this is the main class for logic that is on the server
    /// </summary>
    public class UserCmd
    {
        /// <summary>
        /// Counts calls to server_send; it is incremented before the early returns, so calls made
        /// before a world exists are counted too.
        /// </summary>
        int tick;
        /// <summary>
        /// Profiling timers shared by every UserCmd instance and created by the first send_chunk
        /// call; gsend times turning a chunk into text and gsendnet times writing it to the link.
        /// </summary>
        static Gtime gsend;
        static Gtime gsendnet;
        /// <summary>
        /// When true, the next server_send that gets past its world checks closes the link and runs
        /// disconnect; set by the close command, by close_duplicate, and by a failed token check
        /// from a non-loopback peer.
        /// </summary>
        public bool closing = false;
        /// <summary>
        /// Checked first in disconnect, so a connection replaced by a newer login closes without
        /// removing the player that the newer connection now uses.
        /// </summary>
        public bool skip_tidyup = false; //used for duplicate users, this one isn't counted when the player disconnects
        /// <summary>
        /// Times each do_cmd call; every path out of do_cmd that does not throw calls gt.end to
        /// match gt.start.
        /// </summary>
        Gtime gt = new Gtime("usercmd");
        /// <summary>
        /// Null until cmd_join_rest runs; most handlers dereference it without a check, so they
        /// rely on the client joining first.
        /// </summary>
        Player player;
        /// <summary>
        /// Score returned by WebUtil.token_check during login, copied onto the player on every join
        /// or realm change.
        /// </summary>
        int savedscore;

        /// <summary>
        /// Holds "noone" until cmd_login replaces it with the "user" value from the login data;
        /// cmd_join_rest uses it to log off and to find or add the player.
        /// </summary>
        string user = "noone";//name of player link is connected to
        /// <summary>
        /// Link to the client connection, used for sending, closing, bouncing and reading the
        /// remote end point.
        /// </summary>
        UserService userlink;
        /// <summary>
        /// Null until cmd_join sets it from World.world_server; cmd_setrealm later replaces it with
        /// the world for the new realm.
        /// </summary>
        World world;
        /// <summary>
        /// Per-connection queues of chunks and commands waiting to be sent, plus a wait handle;
        /// built here with a back reference to this object.
        /// </summary>
        UserQue userque;

        public UserCmd(UserService u)
        {
            userque = new UserQue(this);
            userlink = u; //set pointer to the UserService, and therefore the log class
        }

        /// <summary>
        /// What to do when the player disconnects
        /// </summary>
        public void disconnect()
        {
            // The event is logged even when the tidy-up below is skipped.
            log("Disconnect event in usercmd, we will try and remove the player now ");

            //if the user is not a real user, but just a client to a remote location, then skip the 
            //tidyup code, else we will cause the player to logoff!
            if (skip_tidyup)
                return;
            
            // Both must be set, because a connection that never joined has no player or world to
            // remove it from.
            if (world != null && player != null)
                world.player_remove(player);
        }

        /// <summary>
        /// Formats the message once, then logs it through the world when joined, or through Loger
        /// with a "world: " prefix otherwise. For example, log("x {0}", 5) before a join calls
        /// Loger.log("world: {0}", "x 5"). The already formatted text is passed as an argument, not
        /// as the format, so any braces in it are not parsed a second time.
        /// </summary>
        public void log(string format, params object[] args)
        {
            string sout = string.Format(format, args);
            if (world != null)
            {
                world.log("{0}", sout);
            }
            else
            {
                Loger.log("world: {0}", sout);
            }
        }

        /// <summary>
        /// main 'user command' entry point, all commands come into here... 
        /// </summary>
        public void do_cmd(string cmdline)
        {
            // Started before parsing, so the timer also covers lines rejected as invalid.
            gt.start();

            ProCmd pc = ProCmd.FromString(cmdline);
            // A null from ProCmd.FromString means the line could not be parsed; the client gets
            // "Invalid Command" and no handler runs.
            if (pc == null)
            {
                userlink.send("Invalid Command");
                gt.end();
                return;
            }

            // Commands are handled on connection threads; if this runs on the thread recorded in
            // Reality.mainthreadid it throws instead of handling the command, and gt.end is then
            // skipped.
            if (Reality.mainthreadid == Thread.CurrentThread.ManagedThreadId)
                throw new Exception("do_cmd_wrong_thread");

            // Exact, case-sensitive match on pc.cmd, checked in order; unmatched names get an
            // "Unknown command" reply. The grow and tunnel branches act at Reality.me's position
            // and look direction, not at this connection's player, and tunnel passes 3 and 40 as
            // its last two arguments.
            if (pc.cmd == "login")
                cmd_login(pc);
            else if (pc.cmd == "join")
                cmd_join(pc);
            else if (pc.cmd == "setrealm")
                cmd_setrealm(pc);
          
            else if (pc.cmd == "close")
                cmd_close(pc);


            else if (pc.cmd == "isready")
                cmd_isready(pc);

            else if (pc.cmd == "look")
                cmd_look(pc);
            else if (pc.cmd == "uspeed") //update user speed
                cmd_uspeed(pc);

            else if (pc.cmd == "move")
                cmd_move(pc);
            else if (pc.cmd == "bag")
                cmd_bag(pc);
            else if (pc.cmd == "eventbag")
                cmd_eventbag(pc);

            else if (pc.cmd == "pickup")
                cmd_pickup(pc);

            else if (pc.cmd == "spell")
                cmd_spell(pc);

            else if (pc.cmd == "selected")
                cmd_selected(pc);
            else if (pc.cmd == "select")
                cmd_select(pc);
            else if (pc.cmd == "rightclick")
                cmd_rightclick(pc);
            else if (pc.cmd == "serverclick")
                cmd_serverclick(pc);

            else if (pc.cmd == "smoothclick")
                cmd_smoothclick(pc);
            else if (pc.cmd == "block")
                cmd_block(pc);
            else if (pc.cmd == "request")
                cmd_request(pc);
            else if (pc.cmd == "respawn")
                cmd_respawn(pc);
            else if (pc.cmd == "grow")
                world.ground_smooth(Reality.me.motion.at);
            else if (pc.cmd == "tunnel")
                world.tool_tunnel(Reality.me.motion.at, Reality.me.motion.look, 3, 40);
            else if (pc.cmd == "drop")
                cmd_drop(pc);
            else
                userlink.send("Unknown command: {0}", pc.cmd);


            gt.end();
        }
        /// <summary>
        /// Serialises and sends one chunk at once, on the calling thread; server_send is its only
        /// caller and calls it for each queued chunk.
        /// </summary>
        void send_chunk(Chunk c)
        {
            // The shared timers are created here on first use, not in a static constructor.
            if (gsend == null)
                gsend = new Gtime("send_chunk");
            if (gsendnet == null)
                gsendnet = new Gtime("send_chunk_net");
            //profiling shows out bottleneck is serialisation and sending for threading, so we
            //do that here
            gsend.start();
            
            // c.check_blocks is called before the chunk is wrapped in ChunkDisk and turned into
            // text, so the text reflects the chunk after that call.
            c.check_blocks();
            ChunkDisk diskc = new ChunkDisk(c);
            string all = diskc.ToString();
            // The whole serialised chunk travels as the data of a single "chunk" command.
            ProCmd pc = new ProCmd();
            pc.cmd = "chunk";
            pc.data = all;
            gsend.end();

            // Writing to the link is timed apart from serialisation, so the two costs show up in
            // separate timers.
            gsendnet.start();
            send(pc);
            gsendnet.end();
        }
        void cmd_drop(ProCmd p)
        {
            // Spawns one floating object at the player's eye point moving along the look direction
            // with zero force. The raw command data is used as its name, with count 1 and no item.
            world.create_floating(player.motion.eyepnt(), player.motion.look, new Vector3(0, 0, 0), p.data, 1, null);
        }
        void contents_pickdrop(EventBag p)
        {
            // Unpacks the event for do_pickdrop: message is the action, index the slot, data the
            // target place, at the block position, and stack and stack2 the two stacks.
            log("contents_pickdrop event at server end yay {0}",p.at);
            do_pickdrop(p.message, p.index, p.data, p.at, p.stack, p.stack2);
        }
        void do_pickdrop(string action, int index, string place, Vec3 at, Stack stk, Stack stk2)
        {
            // Set only when the target is the block's own contents, which must then be written
            // back to the block at the end.
            bool block_changed = false;
            // Turns the event position into integer block coordinates for the lookups below.
            Vector3i b = new Vector3i(at.X, at.Y, at.Z);
            // The extra block at these coordinates must exist even when the action targets the
            // player's own inventory or fashion slots, because show_contents is called on it at
            // the end.
            Extra myex = world.chunks.get_eblock(b); 
            if (myex == null)
            {
                log("PANIC server no extra block found at those coords {0} {1}",b, at);
                return;
            }
            log("server:do_pickdrop action={0} is {1}, index {2}, place {3} ", action,"exta",index,place);

            if (stk != null)
                log("Stack is {0}", stk.blockid, stk.n);
            Stack[] inv;
            // Picks the array to change: "fashion" uses the player's fashion slots, "block" uses
            // the block's raw contents, "creative" returns with no change, and any other place
            // uses the player's inventory.
            if (place == "fashion")
                inv = player.fashion;
            else if (place == "block")
            {
                inv = myex.contents_raw();
                block_changed = true;
            }
            else if (place == "creative")
                return;
            else
                inv = player.inventory;
            log("SERVER:pickdrop, inventory id {0} doeset={1}", inv.GetHashCode(), block_changed);

            // index >= 0 only guards this log line; the action branches below index inv[index]
            // directly.
            if (index >= 0 && inv[index] != null)
                log("RESULT was: {0} {1}", inv[index].blockid, inv[index].n);

            // "pickup" lowers the existing stack's count by the picked-up stack's count; for
            // example, a slot holding 10, after a pickup of 4, holds 6.
            if (action == "pickup")
            {
                Stack were = inv[index];
                if (were != null)
                    were.n -= stk.n;
                else
                    inv[index] = null;
            }
            else if (action == "drop")
            {
                if (stk != null)
                    log("Drop {0} {1}", stk.blockid, stk.n);

                Stack were = inv[index];
                // Merges only when the slot is non-empty with a nonzero count, has the same
                // blockid, and Blockdb.isitem is true for it. For example, 5 of an item plus a
                // dropped 3 gives 8; in every other case the slot is replaced by the dropped
                // stack, which may be null.
                if (stk != null && were != null && were.n != 0 && were.blockid == stk.blockid && Blockdb.isitem(stk.blockid))
                    were.n += stk.n;
                else
                    inv[index] = stk;
                log("DROPED: Stack in inventory[{0}] = {1}", index, inv[index]);
            }

            else if (action == "throw")
            {
                do_throw(stk);
            }

            else if (action == "swap")
            {
                if (stk != null)
                {
                    Loger.log("server:inhand: swap {0} item={1}",stk.blockid, stk.usage());
                }
                // "swap" replaces the slot with the stack in hand, null included, without merging.
                inv[index] = stk;
            }
            else if (action == "change")
            {
                //THIS IS A COMBINE COMMAND IF POSSIBLE
                Stack were = inv[index];
                // "change" merges on a matching blockid whatever the count, unlike "drop";
                // otherwise the slot takes the new stack.
                if (were != null && were.blockid == stk.blockid)
                {
                    were.n += stk.n;
                }
                else
                {
                    inv[index] = stk;
                }
            }

            // The changed array is written back into the extra block before set_block, so the
            // stored block carries the new contents.
            if (block_changed)
            {
                log("extra.setstk inventory");
                myex.setstk(inv);
            }
            // Logs the block's contents on every path that reaches the end, including actions on
            // the player's own slots.
            myex.show_contents("pickdrop done");

            if (block_changed)
            {
                world.chunks.set_block(b, myex, false);
            }
        }
        /// <summary>
        /// Throws a whole stack as a floating object from the eye point, with both velocity and
        /// force set to twice the look vector. Its name is "block_" plus the block name, which
        /// cmd_pickup strips again to rebuild the stack, and the stack's count and item are carried
        /// over.
        /// </summary>
        void do_throw(Stack stk)
        {
            log("DO_THROW OBJECT IS {0} ", stk.blockid);
            
            Vector3 force = new Vector3(player.motion.look * 2);
            world.create_floating(player.motion.eyepnt(), player.motion.look * 2, force, "block_" + Blockdb.name(stk.blockid), stk.n, stk.item);
        }

        /// <summary>
        /// Look for cheats, return true if we should not continue with this string
        /// </summary>
        bool do_cheats(string cmd)
        {
            // Returns false for empty text and for text not starting with '/', so the caller
            // broadcasts it as chat. Every other text returns true and is not broadcast, whether
            // or not the command is known; "/crash" throws instead of returning.
            if (cmd.Length == 0)
                return false;
            if (cmd[0] != '/')
                return false;
            log("DO_CHEATS {0}", cmd);
            if (world.wset == null)
                log("WORLD WSET IS NULL");
            // Splitting on spaces with empty entries removed means "/tp  5   7" gives three words;
            // word1 and word2 stay "" when missing.
            string[] words = cmd.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            string word1 = "";
            string word2 = "";
            if (words.Count() > 1)
                word1 = words[1];
            if (words.Count() > 2)
                word2 = words[2];

            // This check stands apart from the chain below, so "/crash" throws before any other
            // command is looked at.
            if (words[0] == "/crash")
            {
                throw new Exception("Crash testing");
            }
            if (words[0] == "/testfloat")
            {
                testfloat();
            }

            else if (words[0] == "/tp")
            {
                // clib.atoi turns the two words into x and z, and y is fixed at 60; for example
                // "/tp 100 -20" moves the player to (100, 60, -20).
                player.teleport(new Vector3(clib.atoi(word1), 60, clib.atoi(word2)));
            }
            else if (words[0] == "/jump")
            {
                player.teleport(new Vector3(10000, 60, 10000));
            }
            else if (words[0] == "/replace")
            {
                // Only owners may replace; both names must resolve through Blockdb.findname,
                // otherwise nothing happens and nothing is reported.
                if (WorldAcl.can_owner(player.acl))
                {
                    Blockid targ = Blockdb.findname(word1);
                    Blockid rep = Blockdb.findname(word2);
                    if (targ != Blockid.Unknown && rep != Blockid.Unknown)
                    {
                        // world.find_blocks is called with 60 as its second argument, and each
                        // position it returns is set to the replacement block.
                        List<Vector3i> fnd = world.find_blocks(targ, 60);
                        foreach (Vector3i v in fnd)
                        {
                            world.set_block(v, rep, 0);
                        }
                    }
                }
            }
            else if (words[0] == "/hub")
            {
                player.send_tohub();
            }
            else if (words[0] == "/set")
            {
                // Non-owners get a "Not owner" message, and true is returned, so the text is not
                // broadcast as chat.
                if (!WorldAcl.can_owner(player.acl))
                {
                    Loger.log("/set ignored, Player acl {0} {1}", player.acl, player.username);
                    world.send_event(new EventBag(EventID.ScrollSilent, "Not owner"), player);
                    return true;
                }
                // myset reports whether the name and value were accepted, and the player gets
                // "invalid world setting" or "set ok" to match.
                if (!world.wset.myset(word1, word2))
                    world.send_event(new EventBag(EventID.ScrollSilent, "invalid world setting"), player);
                else
                {
                    world.send_event(new EventBag(EventID.ScrollSilent, "set ok"), player);
                    Loger.log("After set the wset is cancheat={0} ", world.wset.cancheat);
                }
                // Turning on ispeaceful also clears the monsters already present, since the
                // setting alone does not remove them.
                if (word1 == "ispeaceful" && word2 == "true")
                    world.remove_monsters();


                // The world is saved even when myset rejected the setting.
                world.world_save();
            }

            else
            {
                log("Unknown cheat {0}", cmd);
                world.send_event(new EventBag(EventID.ScrollSilent, "Unknown cheat"), player);
            }
            return true;
        }

        /// <summary>
        /// check the float precision between 100000 and 200000 and log uneven gaps
        /// </summary>
        void testfloat()
        {
            // Adds 0.1f to a float on each pass and measures each step as a double, so rounding of
            // the float sum shows up as steps of uneven size. Steps outside the two bounds are
            // logged; on the first pass last is 0, so the step of 100000 is always logged.
            float i;
            double last = 0;
            for (i = 100000; i < 200000; i += 0.1f)
            { //check float range to 200,000 fails at 131200, checking there

                double distance = i - last;
                last = i;
                if (distance > 0.200000000298023224d || distance < 0.050000000074505806d)
                {
                        log("testfloat: range={0} gap={1} last={2}", i, distance, last);
                }
            }
            log("test completed");

        }


        /// <summary>
        /// Parses the event from the command data and handles it by id; only the Mode branch and
        /// the Swing branch check for a null player, so the others expect a joined player.
        /// </summary>
        void cmd_eventbag(ProCmd pin)
        {
            EventBag pc = EventBag.FromString(pin.data);
            if (pc.id == EventID.Mode)
            {
                if (player == null)
                    return;
                // A flying request from a player without creative access is only logged; the mode
                // is still applied below.
                if (pc.mmode == MMode.Flying && !WorldAcl.can_creative(player.acl))
                {
                    log("user is flying when they are not a creative mode player??? {0}", player.username);
                }
                player.motion.mode = pc.mmode;
                world.send_player(player, false,"eventmode");
                // Entering hoverboard mode counts one use of the held item, if there is one.
                if (player.motion.mode == MMode.Hoverboard)
                {
                    Item it = player.current_action();
                    if (it != null)
                        it.nused++;
                }
            }
            //each client may also need to send us info about what cool event has occoured,
            else if (pc.id == EventID.Menupick)
            {
                world.story_action(player, pc.data);
            }
            else if (pc.id == EventID.UserTyped)
            {

                // Text that do_cheats does not take is broadcast as "[score] name: text" to
                // players within 15 of the speaker's position.
                if (!do_cheats(pc.data))
                {
                    string msg = string.Format("[{0}] {1}: {2}", player.score, player.username, pc.data);
                    world.send_speak_near(msg, player.motion.at, 15);
                }
            }
            else if (pc.id == EventID.PlaceBlock)
            {
                // Placing needs the same access as destroying; players without it get a message
                // and the block is not placed.
                if (!WorldAcl.can_destroy_blocks(player.acl))
                {
                    log("place_block ignored because you are a readonly player");
                    world.send_event(new EventBag(EventID.ScrollText, "Block Ignored - no access"), player);
                    return;
                }
                // The event's direction vector is turned into a direction by Glib.dir before the
                // block is placed.
                world.place_block(player, new Vector3i(pc.at), pc.blockid, Glib.dir(pc.dir.vector3()));
                return;
            }
            else if (pc.id == EventID.Used)
            {
                // Passes the slot index, blockid and count on, with true as the last argument.
                player.inventory_used(pc.index, pc.blockid, pc.n,true);
            }

            else if (pc.id == EventID.ScriptStop)
            {
                world.script_stop(pc.at.vector3());
            }
            else if (pc.id == EventID.ScriptRun)
            {
                world.script_run(pc.at.vector3());
            }
            else if (pc.id == EventID.Guide)
            {
                world.stories.set_guide(pc.data);
            }
            else if (pc.id == EventID.SetSpawn)
            {
            }

            else if (pc.id == EventID.MagicFeather)
            {
                world.magicfeather(pc.at, player);
            }
            else if (pc.id == EventID.Rightclick)
            {
                player.rightclick(pc.blockid, pc.at.vector3());
            }
            else if (pc.id == EventID.Transmog)
            {
                Loger.log("Server got Transmog event");
                world.transmog(pc.at.vector3());
            }
            else if (pc.id == EventID.Pickdrop)
            {
                contents_pickdrop(pc);
            }
            else if (pc.id == EventID.NextQuest)
            {
                player.uquest.force_next_quest();

            }
            else if (pc.id == EventID.Setacl)
            {
                // Only owners may change access entries; pc.data and pc.index are handed to
                // world.acl.set.
                if (!WorldAcl.can_owner(player.acl))
                {
                    Loger.log("Setacl ignored, Player acl {0} {1}", player.acl, player.username);
                    world.send_event(new EventBag(EventID.ScrollSilent, "Not owner"), player);
                    return;
                }
                world.acl.set(pc.data, pc.index);
            }
            else if (pc.id == EventID.Ate)
            {
                // Eating a blackberry or an orange also adds one matching seed. The eaten item is
                // then applied as magic, one is used up, and the player's tome and inventory are
                // sent again.
                Item it = player.current_action();
                if(it.blockid == Blockid.Blackberry_fruit)
                    player.inventory_add_local(Blockid.Blackberry_seeds, 1, null);
                if (it.blockid == Blockid.Oranges)
                    player.inventory_add_local(Blockid.Orange_seeds,1, null);
                player.magic_add(it);
                player.current_useup(1);
                world.send_player_tome(player);
                world.send_inventory_touser(player);
            }
            else if (pc.id == EventID.Destroy)
            {
                world.destroy_block(pc.at, pc.blockid, player);
            }
            else if (pc.id == EventID.Settings)
            {
                if (!WorldAcl.can_owner(player.acl))
                {
                    Loger.log("Settings ignored, Player acl {0} {1}", player.acl, player.username);
                    world.send_event(new EventBag(EventID.ScrollSilent, "Not owner"), player);
                    return;
                }
                // The data must be "name value" separated by single spaces, since sp[0] and sp[1]
                // are read without a length check; the world is saved whether or not myset accepts
                // the setting.
                string[] sp = pc.data.Split(" ".ToCharArray());
                Loger.log("Settings: updating setting: {0} {1}", sp[0], sp[1]);
                if (!world.wset.myset(sp[0], sp[1]))
                    Loger.log("wset.myset failed boohoo");
                world.world_save();
            }
            else if (pc.id == EventID.Setmouse)
            {
                //if the player changes their mouse, need to update everyone else...
                Loger.log("usercmd: got setmouse event for player {0} {1}",player.username, pc.iscreative);
                // Passes the player's mouse change on to every other player, not back to the
                // sender.
                world.send_event_others(new EventBag(EventID.Setmouse, player.username,pc.iscreative), player);                
            }

            else if (pc.id == EventID.ThrowBlock)
            {
                // A new stack of one is thrown only when current_useup(1) returns true.
                Stack stk = new Stack(pc.blockid, 1);
                if (player.current_useup(1))
                    do_throw(stk);
            }
            else if (pc.id == EventID.Reload)
            {
                player.gun_reload();
            }
            else if (pc.id == EventID.JetJump)
            {
                player.jet_jump(pc.iscreative);
            }
            else if (pc.id == EventID.Jetpack)
            {
                player.set_jetpack(pc.index);
            }
            else if (pc.id == EventID.Gravity)
            {
                // Toggles gravity: exactly 1 becomes 0.1, and any other value becomes 1. send_misc
                // then pushes the new value out.
                if (world.gravity == 1)
                    world.gravity = 0.1f;
                else
                    world.gravity = 1;
                world.send_misc();
            }
            else if (pc.id == EventID.PlayerMode)
            {
                // A creative request is cleared if the player's access forbids creative or the
                // world's cancheat setting is off; if both fail, the player gets both messages.
                if (pc.iscreative) // change to creative mode, this ls the event that switches to creative on and off
                {
                    if (!WorldAcl.can_creative(player.acl))
                    {
                        log("sorry creative mode not permitted by acl");
                        world.send_event(new EventBag(EventID.ScrollText, "creative ignored - no access"), player);
                        pc.iscreative = false;
                    }
                    if (!world.wset.cancheat)
                    {
                        log("sorry creative mode not permitted by cancheat setting");
                        world.send_event(new EventBag(EventID.ScrollText, "creative ignored - world was not created in creative mode"), player);
                        pc.iscreative = false;
                    }

                }
                player.iscreative = pc.iscreative;


                // Entering creative clears the nodig, noplace and notouch flags, while leaving it
                // forces the motion mode back to Normal. The player is then re-sent with the force
                // flag set.
                if (player.iscreative == true) //you can noclip in creative mode ...IDDQD
                {
                    player.set_flag(Player.Pflags.nodig,false);
                    player.set_flag(Player.Pflags.noplace, false);
                    player.set_flag(Player.Pflags.notouch, false);
                }
                else 
                {
                    player.motion.mode = MMode.Normal;
                }

                world.send_player(player, true,"modechange");
            }
            else if (pc.id == EventID.Swing && player != null)
            {
                // Only this branch and Mode guard against a null player.
                world.swing_sword(player, pc.at, pc.dir);
            }

        }
        /// <summary>
        /// Loads the chunk holding the requested position, using only its X and Z, and queues it on
        /// userque; server_send later decorates and sends it.
        /// </summary>
        void cmd_request(ProCmd p)
        {
            Vector3i at = Vector3i.fromjson(p.data);
            Chunk c = world.chunks.load_get_chunk(at.X, at.Z, "cmd_Request");
            if (c != null)
            {
                userque.tosend_add(c);
            }
            else
                log("cmd_request: Failed because get_chunk couldn't find that chunk");

        }
        /// <summary>
        /// User wants one block changed
        /// </summary>
        void cmd_block(ProCmd p)
        {
            // Players without destroy access get a message and the block change is ignored.
            if (!WorldAcl.can_destroy_blocks(player.acl))
            {
                log("cmd_block ignored because you are a readonly player");
                world.send_event(new EventBag(EventID.ScrollText, "Block Ignored - no access2"), player);
                return;
            }
            // The data holds a Blocksend, which is handed to world.set_block with false as its
            // second argument.
            Blocksend sendv = Blocksend.FromString(p.data);
            log("Server incoming block {0}", p.data);
            world.set_block(sendv,false);
        }
        /// <summary>
        /// User right clicked somewhere
        /// </summary>
        void cmd_serverclick(ProCmd p)
        {
            log("Right click at server end for this player");
            world.serverclick(player);
        }
        /// <summary>
        /// User right clicked somewhere
        /// </summary>
        void cmd_rightclick(ProCmd p)
        {
            // The data is a JSON block position, handed to chunks.right_click along with the
            // player.
            Vector3i at = Vector3i.fromjson(p.data);
            log("Right click on block {0}", at);
            world.chunks.right_click(at,player);
        }
        /// <summary>
        /// User wants the ground smoothed at one block
        /// </summary>
        void cmd_smoothclick(ProCmd p)
        {
            // Unlike cmd_block, this access check returns silently with no message to the player.
            if (!WorldAcl.can_destroy_blocks(player.acl))
            {
                log("cmd_smoothclick ignored because you are a readonly player");
                return;
            }
            Vector3i at = Vector3i.fromjson(p.data);
            world.smoothclick(at);
            // Each smoothing counts one use of the held item, if there is one.
            Item it = player.current_action();
            if (it != null)
                it.nused++;

        }
        void cmd_select(ProCmd p)
        {
            if (!WorldAcl.can_destroy_blocks(player.acl))
            {
                log("cmd_select ignored because you are a readonly player");
                return;
            }
            // Fills the box from sel.start to sel.end with sel.blockid, passing Blockid.Air as the
            // last argument.
            Select sel = Select.createfrom(p.data);
            log("Creating filled block on server");
            world.fill_cube(sel.start, sel.end, sel.blockid, Blockid.Air);
            return;

        }
        void cmd_selected(ProCmd p)
        {
            // The data is the slot number as text, parsed by clib.atoi and handed to player.sel.
            int index = clib.atoi(p.data);
            log("server: user has selected tool {0}", index);
            player.sel(index);
            Item act = player.current_action();
            if (act != null)
            {
                // Selecting the glider counts one use of it.
                if(act.blockid == Blockid.Glider)
                    act.nused++;
            }
            // Changing the selected tool ends invisibility, and the player is re-sent so that
            // others see the change.
            if (player.get_flag(Player.Pflags.invisible))
            {
                player.set_flag(Player.Pflags.invisible, false);
                world.send_player(player, true, "invisiblity");
            }
            // Broadcasts the new selection to everyone, since no player argument is given.
            world.send_event(new EventBag(EventID.Selected, player.username, index));
        }


        /// <summary>
        /// if the user logs in somewhere else
        /// </summary>
        public void close_duplicate()
        {
            // Setting both flags makes the next server_send close this link while disconnect
            // leaves the player in place for the newer login.
            skip_tidyup = true;
            closing = true;
        }
        public void server_wait(int msec)
        {
            // Blocks for up to msec on userque's wait handle, returning early if the handle is
            // signalled.
            userque.waitobj.WaitOne(msec);
        }
        public void server_send()
        {
            tick++;
            List<Chunk> curr = new List<Chunk>();
            // Nothing is sent before a world with chunks exists, so queued items, and a pending
            // close, wait until after a join.
            if (world == null)//blank world
                return;
            if (world.chunks == null)
                return;
            // The queue is copied and cleared under its lock, then sent outside it, so other
            // threads can add chunks while this slow work runs.
            lock (userque.tosend)
            {
                if (userque.tosend.Count() > 0)
                {
                    foreach (Chunk c in userque.tosend)
                    {
                        curr.Add(c);
                    }
                    userque.tosend.Clear();
                }
            }
            foreach (Chunk c in curr)
            {
                // A chunk that is not yet decorated is decorated just before its first send, so
                // the client never receives it without decoration.
                if (!c.decorated)
                {
                    world.decorate(c);
                }

                send_chunk(c);
            }
            // Chunks go first, then the world's own per-user sends, then the queued commands.
            world.send_tousers();


            //now send text events and other generic events
            List<ProCmd> cmds = new List<ProCmd>();


            // The command queue uses the same copy-and-clear pattern under its own lock.
            lock (userque.sendque)
            {
                if (userque.sendque.Count() > 0)
                {
                    foreach (ProCmd pc in userque.sendque)
                    {
                        cmds.Add(pc);
                    }
                    userque.sendque.Clear();
                }
            }
            if (cmds.Count() > 0)
            {
                foreach (ProCmd pc in cmds)
                {
                    send(pc);
                }
            }

            // The close happens after the final flush, so anything queued before closing was set
            // is still written.
            if(closing)
            {
                log("Closing flag set, so closing this userlink now");
                userlink.close();
                disconnect();
            }

        }

        void cmd_look(ProCmd p)
        {
            // The data is a JSON vector; the new look direction is pushed to the other players at
            // once.
            Vec3 tview = Vec3.fromjson(p.data);
            player.motion.look = tview.vector3();
            world.player_move_others(player);
        }
        void cmd_uspeed(ProCmd p)
        {
            Vec3 tview = Vec3.fromjson(p.data);
            // Same pattern as cmd_look, for the player's uspeed.
            player.motion.uspeed = tview.vector3();
            world.player_move_others(player);
        }
        void cmd_move(ProCmd p)
        {
            //There are silent reasons for move to fail, such as 
            //being in invalid blocks, so we'll just send our position
            //back to the client in case of an error, or if they are invalid COMPLETELY

            log("cmd_move: starting... {0}", p.data);
            // userque.move checks and applies the move; on failure, the server's own position is
            // sent back with the force flag so that the client snaps back.
            if (!userque.move(p))
            {
                log("cmd_move: {0} {1} (userque_move failed!!!)", userque.player.motion.at, userque.player.username);
                world.send_player(userque.player, true, "cmd_move");
                return;
            }
            log("cmd_move: {0} {1} (server event) MOVING OTHERS NOW...", userque.player.motion.at, userque.player.username);

            // Only a move that passed the check is shown to others, followed by
            // userque.bview_update.
            world.player_move_others(player);
            userque.bview_update();
        }
     
        /// <summary>
        /// Deal with user doing spell, possibly affecting the world and creating floating objects to damage other players
        /// </summary>
        void cmd_spell(ProCmd p)
        {
            log("usercmd: got spell at server end {0}", p.data);
            // Parses the spell with Aspell.createfrom and lets the world apply it for this player.
            world.action_spell(Aspell.createfrom(p.data), player);
        }
        /// <summary>
        /// cmd_respawn
        /// </summary>
        void cmd_respawn(ProCmd p)
        {
            log("usercmd: got respawn at server end");
            // After the respawn, the new state is sent and the move is forced, so the client takes
            // the new position.
            player.respawn();
            world.send_player(player, true, "respawn");
            world.force_player_move(player);

        }

        void cmd_pickup(ProCmd p)
        {//cheating here, we know it's a bag.. - score!

            // The data names the bag; an unknown bag is ignored with no reply.
            Bag bg = world.bag_find(p.data);
            if (bg == null)
            {
                return;
            }

            string fntname = bg.vname;

            // Thrown and dropped blocks carry the name "block_" plus the block name; Substring(6)
            // removes the six-letter prefix, so "block_stone" becomes "stone".
            if (fntname.StartsWith("block_"))
            {
                fntname = fntname.Substring(6);
                log("cmd_pickup working ok {0}", fntname);
                Blockid bid = Blockdb.findname(fntname);
                if (bid == Blockid.Unknown)
                {
                    log("OBJECT NOT FOUND FOR PICKUP IN UID NAMES", fntname);
                    return;
                }
                // The bag is removed and the quest "pickup" event is run only when inventory_add
                // accepts the stack, so a full inventory leaves the bag in the world.
                if (player.inventory_add(bid, bg.nstack,bg.item))
                {
                    
                    //this is also killing letters
                    world.remove_bag_server(bg, "pickup");
                    player.uquest.run_event(player, world, "pickup", fntname);
                }
            }
            else if (fntname == "guidewraith")
            {

                log("Guidewraith successfully caught");
                if (player.inventory_add(Blockid.Guidewraith, 1, new Item(Blockid.Guidewraith)))
                {
                    world.remove_bag_server(bg, "guiderwraith");
                }
                // The slurp sound is broadcast even when the inventory would not take the
                // guidewraith.
                world.send_event(new EventBag(EventID.Sound, player.motion.at, "sounds/slurp.wav"));
            }

            

            else if (fntname == "dragon")
            {
                // Feeding chocmilk makes the dragon Frisky; current_action is used here without a
                // null check.
                if (player.current_action().blockid == Blockid.Chocmilk)
                {
                    bg.toymode = ToyMode.Frisky;
                    log("Setting dragon mode to {0}", bg.toymode);
                }

            }
            else if (fntname == "TESTCREATURE")
            {
                // Steps to the next toy mode, and wraps to Aimless when the step lands on Explode.
                int val = (int)bg.toymode;
                val++;
                bg.toymode = (ToyMode)val;
                if (bg.toymode == ToyMode.Explode)
                    bg.toymode = ToyMode.Aimless;
                log("Setting dragon mode to {0}", bg.toymode);

            }
            else if (bg.isnpc)
            {
                //again could be any npc, what to do?
                log("Right click on NPC, pop up discussion", bg.npcname);
                // Sends the NPC's menu to this player only and records when it was shown.
                world.send_event(new EventBag(EventID.Menu, bg.npcmenu.tojson()), player);
                bg.npcmenu.lastintro = DateTime.UtcNow;
            }
            else
                log("Unknown thing to right click on {0}", fntname);

            // The inventory is re-sent on every path except an unknown bag or an unknown block
            // name.
            world.send_inventory_touser(player);
        }
        void cmd_bag(ProCmd p)
        {
            log("cmd_bag arrived");
            // Parses the bag, finds or adds the server's copy, copies the sent properties onto it,
            // then passes the parsed bag to send_bag.
            Bag sent = Bag.FromString(p.data, false, world);
            Bag local = world.bag_findadd(sent);
            //apply our unique properties to the object 
            local.apply(sent);
            world.send_bag(userque, sent, "usercmd: cmd_bag");

        }
        void cmd_close(ProCmd p)
        {
            log("User sent us a close event - setting closing flag");
            // Only sets the flag; server_send performs the close.
            closing = true;
        }
        void cmd_login(ProCmd p)
        {
            log("DO_LOGIN ON SERVER");
            string token_error;
            int score;
            //check response
            ProMisc misc = ProMisc.FromString(p.data);
            // The login data must carry "user" and "token" entries, which are read from misc.rest
            // by key.
            user = misc.rest["user"];

            string token = misc.rest["token"];
            //has the user been authenticated with their auth server?
            if (!WebUtil.token_check(user, token, out token_error, out score))
            {
                log("CMD_LOGIN: token failed? {0} {1}", user, token_error);
                send_event_now(new EventBag(EventID.Login_failed, token_error));
                //because people can login locally to test.. we allow 127.0.0.1 ok
                log("User end point for this user {0}", userlink.chan.RemoteEndPoint.ToString());
                // On failure the link is closed unless the remote end point is the local loopback
                // address, so local test logins may continue.
                if (!userlink.chan.RemoteEndPoint.ToString().Contains("127.0.0.1"))
                {
                    closing = true;
                }
                else
                    log("Invalid token permitted for localhost");

            }
            else
            {
                // The score is kept until cmd_join_rest copies it onto the player; the success
                // message also travels as a Login_failed event, with the text "Account Verified".
                savedscore = score;
                send_event_now(new EventBag(EventID.Login_failed, "Account Verified"));
                log("CMD_LOGIN: token verified ok {0} {1} score={2}", user, token_error, score);
            }
        }
        /// <summary>
        /// Sends one event right away, without the queue that server_send flushes.
        /// </summary>
        void send_event_now(EventBag ebag)
        {
            ProCmd pc = new ProCmd();
            pc.cmd = "eventbag";
            pc.data = ebag.ToString();
            send(pc);
        }
        void cmd_isready(ProCmd p)
        {
            //we need to respond to this command, by logging on we may wind up
            //rebouncing to another server, so this acts somewhat as a handshake,
            //the client will take the short delay this causes
            //client asks isready
            //server responds when it's ready
            //client tries join with world name
            //server responds when it's ready and sends initial chunk

            ProMisc misc;
            // Polls World.isready every 100 ms. After 5 seconds an extra 2 seconds are slept on
            // each pass, so checks come about 2.1 seconds apart.
            DateTime now = DateTime.UtcNow;
            log("cmd_isready: Client asked if we are ready...");
            while (!World.isready())
            {
                Thread.Sleep(100);
                if (now.age().TotalSeconds > 5)
                {
                    Thread.Sleep(2000); //sleep 2 seconds alonside since it was foobared sometimes, calm the msgs
                    log("cmd_isready: WAITING FOR WORLD TO BE READY? it's not lookinggood.   {0} {1}", now.age(), Reality.start_progress);
                }

                // After 20 seconds with returned_state "idle", or after 30 seconds in any state,
                // the client gets "isready_failed" with the start progress text.
                if (now.age().TotalSeconds > 20 && Reality.returned_state == "idle")
                {
                    log("cmd_isready: FAILED, it took too long {0}", Reality.start_progress);
                    misc = new ProMisc();
                    send(new ProCmd("isready_failed", Reality.start_progress));
                    return;
                }
                if (now.age().TotalSeconds > 30)
                {
                    log("cmd_isready: FAILED, it took too long2 {0}", Reality.start_progress);
                    misc = new ProMisc();
                    send(new ProCmd("isready_failed", Reality.start_progress));
                    return;
                }


                // Checked after the failure tests, so if both hold, failure wins. Otherwise, after
                // 20 seconds with bounce_isidle set, the client is bounced and the loop ends, and
                // "isready" is still sent below.
                if (now.age().TotalSeconds > 20 && Reality.bounce_isidle == true) // waited almost "forever"
                {
                    userlink.do_bounce("Not assigned");
                    break;
                }
            }
            log("cmd_isready: Yay the world is ready now ");
            misc = new ProMisc();
            send(new ProCmd("isready", misc.ToString()));
        }

        void setup_acl()
        {
            // The owner comes from Cloud.get_owner on cloud hosts and from the local user info
            // otherwise.
            string owner = "";
            if (Reality.iscloud)
                owner = Cloud.get_owner();
            else
                owner = Reality.uinfo.user;
            Loger.log("setup_acl: user {0} owner {1} iscloud {2}", user, owner, Reality.iscloud);
            string guestmode = "readonly";
            // The guest mode comes from the world's misc settings and falls back to "readonly"
            // when no entry exists.
            if (!world.wset.misc.TryGetValue("guestmode", out guestmode))
                guestmode = "readonly";
            
                
            // world.acl.getacl turns the user, the owner and the guest mode into the player's
            // access value, which later checks use through WorldAcl.
            player.acl = world.acl.getacl(user,owner,guestmode);
            log("setup_acl:  for owner {0} value {1}", owner, player.acl);
        }

        /// <summary>
        /// first user command comes to a world
        /// </summary>
        void cmd_join(ProCmd p)
        {
            log("DO_JOIN ON SERVER=================");

            // A join before the world is ready, or on a closing link, is dropped without a reply.
            if (!World.isready())
            {
                log("YOU CANNOT JOIN YET, IT'S NOT READY");
                return;
            }
            if (closing)
            {
                log("Join ignored, this userlink is closing");
                return;
            }

            ProMisc misc = ProMisc.FromString(p.data);
            // The world name is read but used only in the failure log; the world taken is always
            // World.world_server.
            string rnum = misc.rest["worldname"];

            //find the object world::world_server
            world = World.world_server;
            if (world == null)
            {
                log("JOIN failed as world doesn't exist yet {0}", rnum);
                return;
            }
            // Also used by cmd_setrealm, so both paths build the player the same way.
            cmd_join_rest(); //refactored function to deal with joining or changing realms

            // A player saved in another realm is told to switch with a Setrealm event; the client
            // then sends setrealm.
            if (player.realm != world.realm)
            {
                log("join: Player is not in correct realm, tell the player to change realms... {0}", player.username);
                world.send_event(new EventBag(EventID.Setrealm, string.Format("{0}", player.realm)), player);
            }
            else
                log("join: Player is in correct realm after joining {0}", player.realm);
            // The join notice goes to everyone, since no player argument is given.
            world.send_event(new EventBag(EventID.ScrollSilent, string.Format("Player {0} score={1} joined", player.username, player.score)));

        }
        void cmd_join_rest()
        {
            //This function can be called any time the user changes the world/realm, so first we log off whatever world we are at
            log("cmd_join: First logging off this user from world {0}", user);
            if (user == null)
                return;
            if (world == null)
            {
                log("cmd_join_rest  FAILED BECAUSE WORLD IS NULL");
                return;
            }
            // Any earlier session for this user is logged off first, so a rejoin or realm change
            // does not leave a second entry.
            world.logoff(user);


            log("cmd_join: using world {0}, and realm is {1} ", world.wset.name, world.realm);
            // Order matters: the player must exist before the score, the user queue and setup_acl
            // use it, and setup_acl needs the world just chosen.
            player = world.player_findadd(user);
            player.score = savedscore;
            userque.setup(user, world);//provide pattern to find assets


            world.add_user(userque);

            world.send_event(new EventBag(EventID.Joining, world.realm));
            setup_acl();

            log("After JOIN player position is {0} and acl is {1}", player.motion.at, player.acl);

            log("Right after join, player count {0}", World.players_total());
            // Without destroy access, placing and digging are blocked and flying is allowed. With
            // it, both are allowed and canfly is left unchanged.
            if (!WorldAcl.can_destroy_blocks(player.acl))
            {
                log("Setting FLAGS so user cannot damage blocks {0}", player.acl);
                player.set_flag(Player.Pflags.isghost, false);
                player.set_flag(Player.Pflags.noplace, true);
                player.set_flag(Player.Pflags.nodig, true);
                player.set_flag(Player.Pflags.canfly, true);
            }
            else
            {
                log("setting FLAGS so user can damage blocks");
                player.set_flag(Player.Pflags.isghost, false);
                player.set_flag(Player.Pflags.noplace, false);
                player.set_flag(Player.Pflags.nodig, false);
            }
            
            // The full state then goes to the client in this order: player, forced position, time,
            // inventory, access level and stories.
            world.send_player(userque.player, true,"joined");
            log("and now send the player move position {0}", player.motion.at);
            world.force_player_move(player);
            world.send_time(userque.player);
            world.send_inventory_touser(player);
            world.send_event(new EventBag(EventID.Access, player.acl), player);
            log("world.send_stories now ");
            world.send_stories(player);
            
            log("cmd_join_rest: finished");


        }
        void cmd_setrealm(ProCmd p)
        {
            log("cmd_setrealm ON SERVER=================");
            ProMisc misc = ProMisc.FromString(p.data);
            string realm = misc.rest["realm"];
            //first remove the player from their current realm and save it
            world.player_remove_realm(player, false);
            // The realm number is parsed by clib.atoi and World.witch gives the world for it; if
            // that is null, cmd_join_rest logs and returns with the player already removed.
            world = World.witch(clib.atoi(realm));
            //call join again, to make sure we are in the right world for this realmid
            cmd_join_rest();
            log("cmd_setrealm ON SERVER================= FINISHED, REALM IS NOW {0}", realm);
        }
        public void do_welcome()
        {
            //send a 'welcome' message to the client to let it know that it has properly finished logging into the game passwardless
            //at this point the client has made it into the server ok...
            ProMisc pm = new ProMisc();
            // Reports the server version, a fixed 24 slots and the number of players online in
            // World.world_server, which is 0 when there is none yet.
            pm.rest.Add("version", Reality.version);
            pm.rest.Add("slots", string.Format("{0}", 24));
            World first = World.world_server;
            int online = 0;
            if (first != null)
                online = first.players_list_safe().Count;
            pm.rest.Add("online", string.Format("{0}", online));

            send(new ProCmd("connected", pm.ToString()));

        }
        void send(ProCmd p)
        {
            // Each command is written as one line of text on the link.
            userlink.send_writeline(p.ToString());
        }

    }
}
