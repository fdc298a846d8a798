/*
 * Draws and drives the in-game overlay: the hotbar and inventory grid, status balls, crosshair,
 * chat scroll, menus, spell pages and the panels for chests, cauldrons, catapults and signs. The
 * overlay is rebuilt rather than edited: refresh() clears every icon and show_inventory() redraws
 * from the fields, so state changes take effect only after a refresh, often queued through
 * Reality. Mouse input goes from click/drag to icon callbacks. The callbacks map a pixel to a
 * slot, and do_pickdrop moves stacks between the hand (inhand), the slot and the server. update()
 * and render() run each frame to animate floating cauldron ingredients, expire spell drawings and
 * close finished forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using OpenTK;

using btale;
using balls.ui;

namespace balls {
    /// <summary>
    /// Holds all overlay state in instance fields, except a few statics (npcmenu, glist, swinlist,
    /// width, height) that every instance shares. The open panel is not stored as one mode value.
    /// show_inventory works it out from isopen, extra, npcmenu, isspells, isquests, iscreative,
    /// uform and utable, checked in a fixed priority.
    /// </summary>
    public class Ui {

        /// <summary>
        /// Set by doform_real and dotable and cleared by close_inventory. Nothing in this class
        /// reads it.
        /// </summary>
        public bool mode_inventory;

        /// <summary>
        /// The first call launches xdg-open on the game guide page, and donehelp stops later calls
        /// on this instance from doing so again. Every call flips the persistent help line shown by
        /// draw_swin and redraws at once.
        /// </summary>
        public void toggle_text() {
            if (!donehelp) {
                donehelp = true;
                Process.Start("xdg-open", "http://game.example/docs/gameguide.htm");
            }
            text_always = !text_always;
            refresh();
        }
        /// <summary>
        /// Unlike toggle_text, this only flags Reality for a refresh and does not redraw here.
        /// </summary>
        public void set_text_always(bool x) {
            text_always = x;
            Reality.need_refresh = true;
        }

        /// <summary>
        /// The gui is resized before basex is recomputed. basex here is only provisional, because
        /// show_inventory resets it to width / 2 - CELLWIDTH * 9 / 2 on every redraw.
        /// </summary>
        public void resize(int w, int h) {
            width = w;
            height = h;
            gui.resize(w, h);
            basex = width / 2 - 186;
        }

        /// <summary>
        /// Deadline read by update(): once passed, glist and show_aspell are dropped and the screen
        /// redrawn. show_spell sets it 5 seconds ahead and line_cb 8 seconds ahead.
        /// </summary>
        DateTime spell_erase;
        /// <summary>
        /// Creative palette of 8 rows of 9 cells. show_inventory replaces it from
        /// Blockdb.build_stack(subset) on each creative redraw, so do_pickdrop's edits to it last
        /// only until the next refresh.
        /// </summary>
        private Stack[] creative_table = new Stack[(9 * 8)];
        /// <summary>
        /// Palette category passed to Blockdb.build_stack. menu_cb sets it to every command string
        /// it receives, not just the category names.
        /// </summary>
        private String subset = "blocks";

        /// <summary>
        /// Forwards the flag to whichever form or table is open. render() reads keep_ui when that
        /// form closes to decide whether the inventory closes too.
        /// </summary>
        public void keep_ui(bool keepit)
        {
            if (utable!=null) {
                utable.keep_ui = keepit;
            }
            if (uform!=null) {
                uform.keep_ui = keepit;
            }
        }

        /// <summary>
        /// Only queues the form and marks the UI dirty. The real switch happens in refresh(), which
        /// calls doform_real only once no form is open, so a queued form waits for the current one
        /// to close.
        /// </summary>
        public void doform(UForm uform) {
            uform_next = uform;
            if (Reality.me!=null) {
                Reality.me.ui_dirty = true;
            }
            Reality.ui_dirty = true;
        }

        /// <summary>
        /// Installs the form and opens the inventory. It does not call refresh itself but queues
        /// one through Reality.
        /// </summary>
        public void doform_real(UForm uform) {
            this.uform = uform;
            mode_inventory = true;
            isopen = true;
            // Fires the form's field callback for the selected field once, so the form can react
            // to its initial selection before the first draw.
            uform.field_cb(uform.get_selected(), false);
            Reality.que_refresh("doform");
        }

        /// <summary>
        /// Unlike forms, tables are installed at once with no queue. The refresh request reuses the
        /// "doform" tag.
        /// </summary>
        public void dotable(Utable utable) {
            this.utable = utable;
            mode_inventory = true;
            isopen = true;
            Reality.que_refresh("doform");
        }

        /// <summary>
        /// Stores the mouse position, which show_inventory uses later to draw the held stack. The
        /// held icon is offset by half a cell so the cursor sits at its centre. The tooltip is
        /// rebuilt only when the hovered stack differs from the last one and is non-empty.
        /// </summary>
        public void drag(int mx, int my) {
            this.mx = mx;
            this.my = my;
            if (ihand != null) {
                ihand.move(mx - CELLWIDTH / 2, my - CELLWIDTH / 2);
                gui.update_inhand(ihand);
            }
            if (isopen) {
                gui.hover(mx, my);
                Stack stk = hover_stack(mx, my);
                // Comparing against hover_stk stops the popup being rebuilt on every mouse move
                // over the same cell.
                if (stk != null && stk != hover_stk 
                    && stk.n > 0) {
                    hover_stk = stk;
                    // Snaps the y to the top of its row, using the same offset as map_mouse. For
                    // example, my = 130 gives (124 / 50) * 50 = 100, so the popup starts at y 215.
                    my = (my - 6) / CELLHEIGHT * CELLHEIGHT; // magic number
                    gui.apopup_start(mx + 20, my + 115);
                    gui.apopup_add(stk.Name());
                    if (Blockdb.nostack(stk.blockid)) {
                        gui.apopup_add(stk.usage());
                    }
                    gui.apopup_upload();
                }
                // Off the grid, hover_stack returns null and the tooltip is removed.
                if (stk == null) {
                    gui.apopup_clear();
                }
            }
        }

        /// <summary>
        /// Shares map_mouse's pixel-to-slot mapping with clickcb, so hover and click always agree
        /// on the slot. It returns null for negative indices or when no world or player is loaded.
        /// </summary>
        Stack hover_stack(int x, int y) {
            String place = "inventory";
            int idx = map_mouse(x, y, ref place);
            if (idx<0) {
                return null;
            }
            if (!Reality.world_and_player()) {
                return null;
            }
            Stack[] p = Reality.me.inventory;
            // map_mouse only reports "creative" for rows below the hotbar while in creative mode,
            // and the index then points into creative_table instead of the inventory.
            if (iscreative && place == "creative") {
                p = creative_table;
            }
            return p[idx];
        }

        /// <summary>
        /// Calls drag first so mx/my, the hand icon and hover state are current before the gui
        /// dispatches the click to an icon callback.
        /// </summary>
        public void click(int mx, int my, bool isright, bool isshift) {
            drag(mx, my);
            gui.click(mx, my, isright, isshift);
        }

        /// <summary>
        /// Records the click position relative to the catapult grid icon as the aim point. The cast
        /// to byte keeps only the low 8 bits of each offset. open_inventory redraws the target
        /// marker at the new spot.
        /// </summary>
        bool click_catapult(Icon b, int x, int y, int flags) {
            extra.cx = (byte)(x - catgrid.x);
            extra.cy = (byte)(y - catgrid.y);
            open_inventory();
            return true;
        }

        /// <summary>
        /// Replaces the input buffer with the given text. A refresh is queued only when text mode
        /// was off.
        /// </summary>
        public void text_start(String start) {
            textinput = start;
            if (!Reality.intextmode) {
                Reality.intextmode = true;
                Reality.que_refresh("keypress");
            }
        }

        /// <summary>
        /// Outside text mode, 't', 'T' or '/' switches it on. Only '/' is also stored, so a command
        /// starts with its slash. Every other key is swallowed, though a refresh is still queued.
        /// In text mode, control characters are dispatched below and printable characters are
        /// appended.
        /// </summary>
        public void keypress(char key) {
            if (!Reality.intextmode) {
                // The key that opens text mode is checked before any other handling, so 't' never
                // reaches textinput.
                if (Char.ToLower(key) == 't' || Char.ToLower(key) == '/') {
                    Reality.intextmode = true;
                    swin_text_mode = true;
                    if (key == '/') {
                        textinput += key;
                    }
                }
                Reality.que_refresh("keyperss2");
                return;
            }
            // Codes below 32 not listed in the switch (for example 1 to 7) are dropped without
            // effect.
            if (key < 32) {
                switch ((int)key) {
                    case 11:
                    case 12:
                        break;
                    // Escape goes first to the open form, then to the table, and only when neither
                    // is open does it leave text mode and discard the line.
                    case 27:
                        if (uform!=null) {
                            uform.escape();
                        } else if (utable != null) {
                            utable.escape();
                        } else {
                            Reality.intextmode = false;
                            swin_text_mode = false;
                            textinput = "";
                        }
                        break;
                    case 8:
                        if (textinput.Length>0) {
                            textinput = textinput.Substring(0, textinput.Length - 1);
                        }
                        break;
                    case 9:
                        if (uform!=null) {
                            uform.tab();
                        }
                        break;
                    // With a form open, Enter belongs to the form and the line is not sent to
                    // Reality.user_typed. Either way the buffer is emptied.
                    case 10:
                    case 13:
                        if (uform!=null) {
                            uform.enter();
                        } else {
                            Reality.intextmode = false;
                            swin_text_mode = false;
                            Reality.user_typed(textinput);
                            textinput = "";
                        }
                        textinput = "";
                        break;
                }
            } else {
                textinput += key;
            }
            // The form receives the whole current buffer after every key, not just the new
            // character.
            if (uform!=null) {
                uform.keypress(textinput);
            }
            Reality.que_refresh("keypress");
        }

        // pickup
        bool floating_cb(Icon b, int x, int y, int flags) {
            // Clicking a floating ingredient with an empty hand takes that stack out of the
            // cauldron. contents_find gives its slot, and do_pickdrop with place "block" moves it
            // into the hand. With something already in hand, the click only redraws.
            if (extra == null) {
                return false;
            }
            Stack stk = (Stack)b.obj;
            if (inhand == null) {
                Loger.log("cauldron_doing something --- removing stack...!!! {0} {1}", stk.blockid, stk.n);
                int mofidx = extra.contents_find(stk);
                do_pickdrop("block", mofidx, flags);
            }
            refresh();
            return true;
        }

        /// <summary>
        /// Clicks above y 183 are not handled, so the callback returns false. A held stack goes
        /// into the slot already holding the same stack if contents_find finds one, otherwise into
        /// an empty slot. flags is forced to 0 so it always takes the left-click path of
        /// do_pickdrop.
        /// </summary>
        bool click_cauldron(Icon b, int x, int y, int flags) {
            if (y < 183) {
                return false;
            }
            if (inhand != null) {
                if (extra != null) {
                    Loger.log("cauldron_doing something --- adding to contents!!! {0} {1}", inhand.blockid, inhand.n);
                    // If contents_emptyidx also gives a negative index, do_pickdrop takes its
                    // throw-away path.
                    int idx = extra.contents_find(inhand);
                    if (idx < 0) {
                        idx = extra.contents_emptyidx();
                    }
                    do_pickdrop("block", idx, 0);
                    open_inventory();
                }
                return true;
            }
            return false;
        }

        // Send it to server
        void send_action(String action, int index, String place, Stack stk, Stack stk2) {
            // Actions outside a block panel carry a default-constructed position, while container
            // actions carry the open block's coordinates.
            Vector3i pos = new Vector3i();
            if (extra != null) {
                pos = extra.get_vector3i();
            }
            View.client.send_eventbag(new EventBag(EventID.Pickdrop, action, index, place, stk, stk2, pos));
        }

        /// <summary>
        /// Core slot transaction between the hand (inhand) and one cell of a table chosen by place.
        /// It changes the local tables and inhand at once and reports each move to the server
        /// through send_action. flags bit 1 is right click and bit 2 is shift. The method exits at
        /// once when no world or player is loaded.
        /// </summary>
        void do_pickdrop(string place, int index, int flags) {
            bool iscontainer = false;
            if (!Reality.world_and_player()) {
                return;
            }
            Loger.log("do_pickdrop place=({0}) index {1} flag {2} stacksz {3}", place, index, flags, Extra.STACKSZ);
            Stack[] table;
            // Any place other than "fashion" or "block" falls back to the inventory. The creative
            // check after it overrides that fallback only in creative mode.
            if (place == "fashion") {
                table = Reality.me.fashion;
            } else if (place == "block") {
                table = extra.contents_raw();
                iscontainer = true;
            } else {
                table = Reality.me.inventory;
            }
            // When not in creative mode, a "creative" place operates on the normal inventory.
            if (iscreative && place == "creative") {
                table = creative_table;
            }
            Loger.log("pickdrop, inventory id {0} ", index);
            Stack icell = null;
            if (index >= 0 && index < table.Count()) {
                // the momma stack was clicked
                icell = table[index];
            }
            if (icell == null && inhand == null) {
                // clicked outside of inventory, do nothing...
                return;
            }

            // An empty slot is modelled as a zero-count stack of the held block's type. That lets
            // the same-type merge branch handle dropping into empty cells. Dirt is only a
            // placeholder type when nothing is held.
            if (icell == null || icell.n == 0) {
                // blank stack implied
                Blockid blank_bid = Blockid.Dirt;
                if (inhand != null) {
                    blank_bid = inhand.blockid;
                }
                icell = new Stack(blank_bid, 0);
            }

            // A negative index means the click missed the grid, including creative row 1, which
            // map_mouse turns into x - 9. The held stack is sent as thrown and dropped locally.
            if (index < 0) {
                // throw away in hand stuff
                send_action("throw", index, place, inhand, null);
                inhand = null;
                return;
            }

            if ((flags & 1) > 0) {
                // right click does one at a time - click left/right picks up half
                if (inhand == null) {
                    // The hand takes the smaller half, rounded down. For example, a cell of 7
                    // gives 3 to the hand and leaves 4, and a cell of 1 gives a zero-count hand
                    // stack.
                    inhand = new Stack(icell.blockid, icell.n / 2);
                    icell.n -= icell.n / 2;
                    send_action("pickup", index, place, inhand, null);
                } else if (inhand.blockid == icell.blockid && 
                    (icell.gap() > 0))   {
                    // With the same type in hand and room in the cell, exactly one unit moves from
                    // hand to cell, and the server is told about a one-unit drop.
                    icell.n++;
                    inhand.n--;
                    send_action("drop", index, place, new Stack(icell.blockid, 1), null);
                }
                // Written back because icell may be a freshly made blank stack that is not yet in
                // the table.
                table[index] = icell;
            } else if ((flags & 2) > 0 && iscontainer) {
                // shift click sends it back to inventory
                int invslot =
                    Reality.me.inventory_find_space(icell.blockid, icell.n);
                // Shift-click in a container moves the cell's whole stack into the player's
                // inventory in two swaps: container cell with hand, then hand with the found
                // inventory slot. If inventory_find_space reports no room (negative), nothing
                // happens.
                if (invslot >= 0) {
                    // move it back to inventory
                    send_action("swap", index, place, inhand, icell);
                    table[index] = inhand;
                    inhand = icell;
                    if (iscontainer) {
                        extra.setstk(table);
                    }
                    // From here on, table refers to the inventory, so the later writes target the
                    // player's slot and not the container.
                    table = Reality.me.inventory;
                    Stack invstk = table[invslot];
                    // If the target slot already holds the same block, its count is folded into
                    // the moved stack before the stack replaces that slot.
                    if (invstk!=null && invstk.blockid == icell.blockid) {
                        icell.n += invstk.n;
                    }
                    send_action("swap", invslot, "inventory", inhand, null);
                    inhand = null;
                    ihand = null;
                    table[invslot] = icell;
                    // Returns early, so the container is saved through the setstk call above
                    // rather than the one at the end of the method.
                    return;
                }
            } else if (inhand!=null 
                && inhand.blockid == icell.blockid
                && !(Blockdb.isitem(inhand.blockid) && icell.n > 0)
                && !iscreative) {
                // if same block type, dump as much as fits - creative always swaps
                int gap = icell.gap();
                // The merge branch is skipped in creative mode and when an item is dropped onto a
                // non-empty cell of its own type, so both of those fall through to a swap.
                int left = 0;
                send_action("drop", index, place, inhand, null);
                // Items do not merge: the held item replaces the cell outright. This only happens
                // when the cell is empty, because of the branch condition.
                if (Blockdb.isitem(inhand.blockid)) {
                	Loger.log("inhand: drop item into indx {0} {1}", index, inhand.blockid);
                	table[index] = inhand;
                	inhand = null;
                } else {
                    // Only what fits is moved. For example, gap 10 with 15 in hand puts 10 into
                    // the cell and leaves a new 5-count stack in the hand.
                    if (gap < inhand.n) {
                        left = inhand.n - gap;
                        inhand.n -= left;
                    }
                    icell.n += inhand.n;
                    inhand = null;
                    Loger.log("inhand: pickdrop, index {0} array size {1}", index, table.Count());
                    table[index] = icell; // at this point gap should be zero
                    if (left > 0) {
                        inhand = new Stack(icell.blockid, left);
                    }
                    Loger.log("inhand: Drop - now contains {0} {1}", icell.blockid, icell.n);
                }
            } else {
                // normal left click swaps them
                Loger.log("inhand: Swap them {0} {1}", inhand, icell);
                // The swap puts the held stack, or null, into the cell and puts the cell's stack
                // into the hand. The server is told about both stacks before the local change.
                if (inhand != null) {
                    Loger.log("inhand was {0} {1}", inhand.blockid, inhand.usage());
                }
                send_action("swap", index, place, (inhand == null) ? null : inhand, icell);
                table[index] = inhand;        // could be null
                inhand = icell;
                if (inhand != null) {
                    Loger.log("inhand is now {0} {1}", inhand.blockid, inhand.usage());
                }
                // for creative - want to unhand it if there is a change
                if (place == "inventory" && iscreative) {
                    // In creative mode a swap into the inventory does not leave anything in hand.
                    // The hand is cleared and the inventory reopened, so the palette item stays
                    // placed without following the cursor.
                    inhand = null;
                    ihand = null;
                    open_inventory();
                }
            }
            // Container edits are pushed back into the block's extra data after every path except
            // the shift-move, which saved earlier.
            if (iscontainer) {
                extra.setstk(table);
            }
        }

        /// return something from 0-36  (9 higher for creative)
        int map_mouse(int x, int y, ref string place) {
            // Converts a pixel to a slot index, or -1 when outside the grid. It also sets place to
            // "creative" for creative rows below the hotbar. For example, with width 1000, basex
            // is 275. A click at (380, 60) gives column 105 / 50 = 2 and row 54 / 50 = 1, so the
            // index is 11.
            x -= basex;
            if (x < 0) {
                return -1;
            }
            x /= CELLWIDTH;
            // Uses integer division, so the row is a whole number of cells counted from the top.
            y = (y - 6) / CELLHEIGHT; // 6 is magic, as per else where
            empty_hand();
            if (y == 0) {
                empty_carry();
            }
            // Creative mode allows rows 0 to 9 (the hotbar plus the palette). Otherwise only rows
            // 0 to 3 are accepted.
            if (iscreative) {
                if (y > 9) {
                    return -1;
                }
            } else {
                if (y > 3) {
                    return -1;
                }
            }
            if (x > 8) {
                return -1;
            }
            // Palette rows start two rows below the hotbar, so row 2 becomes palette row 0. Row 1
            // becomes -1 and gives a negative index.
            if (iscreative && y > 0) {
                y -= 2;
                place = "creative";
            }
            // Row-major with 9 columns. For example, column 4 on row 3 is 4 + 27 = 31.
            int index = x + y * 9;
            return index;
        }

        /// <summary>
        /// Default callback for every cell drawn by draw_anitem. It remaps the click position
        /// itself instead of using the icon's stored stack, runs the pick/drop, then redraws.
        /// </summary>
        bool clickcb(Icon b, int x, int y, int flags) {
            String place = "inventory";
            int index = map_mouse(x, y, ref place);
            do_pickdrop(place, index, flags);
            open_inventory();
            return true;
        }

        /// <summary>
        /// Returns the first hotbar slot (0 to 8) that is null or has count 0, or 0 when every slot
        /// is filled or no player exists.
        /// </summary>
        int empty_hand() {
            int i;
            Player p = Reality.me;
            if (p == null) {
                return 0;
            }
            for (i = 0; i < 9; i++) {
                if (p.inventory[i] == null) {
                    return i;
                }
                if (p.inventory[i].n == 0) {
                    return i; // wand must be 0, sources, catapults..
                }
            }
            return 0;
        }

        /// <summary>
        /// Same search over the carry slots from 9 up to Player.MAXINVENT. It returns 0, not a
        /// carry slot, when every slot is full or no player exists.
        /// </summary>
        int empty_carry() {
            int i;
            Player p = Reality.me;
            if (p == null) {
                return 0;
            }
            for (i = 9; i < Player.MAXINVENT; i++) {
                if (p.inventory[i] == null) {
                    return i;
                }
                if (p.inventory[i].n == 0) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// While the spell page is open, outside refresh requests are ignored so the page is not
        /// rebuilt. Direct refresh() calls still go through.
        /// </summary>
        public void do_refresh() {
            if (isspells) {
                Loger.log("Ignoring refresh since isspells is true");
                return;
            }
            refresh();
        }

        /// <summary>
        /// Rebuilds the whole overlay: clears all icons under the icon-list lock, then redraws from
        /// state. A queued form is installed only after drawing, and only when none is open, so it
        /// shows from the next refresh.
        /// </summary>
        public void refresh() {
            gui.setup_text();
            lock (gui.icons) {
                gui.icons.Clear();
            }
            show_inventory();
            if (uform_next!=null && uform==null) {
                doform_real(uform_next);
                uform_next = null;
            }
        }

        public void onload() {
            refresh();
        }

        /// <summary>
        /// Called each frame with the elapsed seconds. It handles start-menu rebuilds, ingredient
        /// animation, spell-drawing expiry and server updates to the open block.
        /// </summary>
        public void update(double elap) {
            if (Reality.in_start_menu && Reality.refresh_start_menu) {
                Loger.log("UI: UPDATE: Do start menu again");
                close_uform();
                Reality.refresh_start_menu = false;
                Menus.start_menu();
            }
            // tottime only accumulates here and is not read in this class.
            tottime += elap;
            // While open, each floating ingredient moves by its velocity times elapsed time. It
            // bounces when y drops below 325 or x leaves 210 to 430, by flipping that velocity
            // component.
            if (isopen) {
                lock (floating) {
                    foreach (var fl in floating) {
                        fl.x += (float)(fl.dx * elap);
                        fl.y += (float)(fl.dy * elap);
                        // dy falls by 5 units per second. For example, at elap 0.1, dy drops by
                        // 0.5 each frame, pulling y downward in value until the bounce at 325.
                        fl.dy -= (float)(5.0f*elap);
                        if (fl.y<325) {
                            fl.dy = -fl.dy;
                        }
                        if (fl.x<210 || fl.x>430) {
                            fl.dx = -fl.dx;
                        }
                        fl.icon.move((int)fl.x, (int)fl.y);
                    }
                }
            } else {
                // Once the inventory is closed, all floating icons are deleted from the gui and
                // the list is emptied, so reopening builds them fresh.
                lock (floating) {
                    foreach (var fl in floating) {
                        gui.icon_del(fl.icon);
                    }
                }
                lock (floating) {
                    floating.Clear();
                }
                gui.update();
            }
            // Any floating item left needs a gui update each frame so its moved icon is shown.
            if (floating.Count()>0) {
                gui.update();
            }
            // Gesture traces and spell shapes are removed together when the spell_erase deadline
            // passes.
            if (glist != null || show_aspell != null) {
                if (spell_erase < DateTime.UtcNow) {
                    Loger.log("spell erase occurring now");
                    glist = null;
                    show_aspell = null;
                    refresh();
                }
            }
            // The pending change is consumed even when it belongs to another block. It is applied
            // only when its coordinates match the open block, which then replaces extra and is
            // redrawn.
            if (extra != null && Reality.extra_modified != null) {
                Extra ex = Reality.extra_modified;
                Reality.extra_modified = null;
                if (extra != null && ex.x == extra.x && ex.y == extra.y && ex.z == extra.z) {
                    Loger.log("UI detected changed extra variable");
                    extra = ex;
                    refresh();
                }
            }
        }

        public void touch_textures() {
            gui.touch_textures();
        }

        /// <summary>
        /// Forms and tables signal completion with close_now. The UI is closed here before drawing,
        /// and the inventory too unless the form asked to keep it. Both the form and the table are
        /// checked in the same frame.
        /// </summary>
        public void render(double elap) {
            if (uform!=null && uform.close_now) {
                bool keepit = uform.keep_ui;
                close_uform();
                if (!keepit) {
                    close_inventory();
                }
            }
            if (utable != null && utable.close_now) {
                bool keepit = utable.keep_ui;
                close_utable();
                if (!keepit) {
                    close_inventory();
                }
            }
            Glib.error_check("ui:renderstart");
            gui.render();
            Glib.error_check("ui:renderend");
        }

        /// <summary>
        /// Anything still in hand is reported as thrown. Sign text typed into textinput is saved to
        /// the sign before the buffer is cleared. Blocks other than cauldrons and chests are
        /// uploaded with their final extra data. All modes are then reset and the screen redrawn.
        /// </summary>
        public void close_inventory() {
            if (inhand != null) {
                send_action("throw", 0, "none", inhand, null);
                inhand = null;
            }
            gui.apopup_clear();
            gui.text_free();
            // The sign text must be written before textinput is emptied further down.
            if (extra != null) {
                if (Blockdb.istext(extra.bid)) {
                    extra.sign_set_text(textinput);
                }
                if (extra.bid != Blockid.Cauldron && extra.bid != Blockid.Chest) {
                    Reality.world.upload_block(extra);
                }
            }
            npcmenu = null;
            extra = null;
            isopen = false;
            Reality.intextmode = false;
            swin_text_mode = false;
            isspells = false;
            isquests = false;
            iscreative =false;
            mode_inventory = false;
            ihand = null;
            inhand = null;
            gui.gpop = null;
            gui.menu_clear();
            close_uform();
            close_utable();
            textinput = "";
            refresh();
        }

        /// <summary>
        /// The form's closing hook runs before the reference is dropped. If a form is waiting in
        /// uform_next, a refresh is queued so refresh() can install it.
        /// </summary>
        public void close_uform() {
            if (uform!=null) {
                uform.closing();
            }
            uform = null;
            gui.clear_uform();
            if (uform_next!=null) {
                Reality.que_refresh("close_uform");
            }
        }

        /// <summary>
        /// Only drops the reference. Unlike close_uform, there is no closing hook and no gui
        /// cleanup.
        /// </summary>
        public void close_utable() {
            utable = null;
        }

        /// <summary>
        /// The overloads set what the panel shows (a block's extra data or an NPC menu) and then
        /// call this one, which marks the overlay open and redraws.
        /// </summary>
        public void open_inventory() {
            isopen = true;
            refresh();
        }
        /// <summary>
        /// Clears the text buffer so a sign panel starts empty.
        /// </summary>
        public void open_inventory(Extra e) {
            extra = e;
            textinput = "";
            open_inventory();
        }
        /// <summary>
        /// The NPC's intro goes to the scroll only if more than 60 seconds have passed since it was
        /// last shown, so reopening quickly does not repeat it.
        /// </summary>
        public void open_inventory(Menu m) {
            npcmenu = m;
            if (m.lastintro.age().TotalSeconds > 60) {
                m.lastintro = DateTime.UtcNow;
                Reality.scroll_add(m.intro);
            }
            open_inventory();
        }

        /// <summary>
        /// Builds the count label for a cell. The x and y arguments are overwritten, so the text is
        /// always built at local offset (20, 0) with 25-unit glyph height and 0.8 width.
        /// </summary>
        public Vstring draw_num(string txt, int x, int y) {
            Vthing vt = new Vthing(true);
            float hh = 25;
            x = 0;
            y = 0;
            x += 20;
            Vstring vs = new Vstring(vt, Reality.bfont, txt, new Vector3(x, y, 0),
                                     new Vector3(hh * 0.8f, 0, 0), new Vector3(0, hh * 1.0f, 0));
            
            return vs;
        }

        /// <summary>
        /// Adds one inventory cell icon and returns it. Null or empty stacks are drawn as Air but
        /// keep the stack object, so callbacks can still see it.
        /// </summary>
        public Icon draw_anitem(Stack stack, int x, int y, 
            Func<Icon, int, int, int, bool> mycb, bool issel, bool backgnd) {

            Icon b = null;
            Blockid tid = Blockid.Air;
            if (stack != null && stack.n > 0) {
                tid = stack.blockid;
            }
            // A null callback means the cell uses the generic inventory click handler.
            if (mycb == null) {
                mycb = clickcb;
            }
            b = gui.icon_add(tid, x, y, CELLWIDTH, CELLWIDTH, mycb, stack, issel, backgnd);
            if (stack != null) {
                int n = stack.n;
                // Counts of 1 or less get no label.
                if (n > 1) {
                    b.vnum = draw_num(String.Format("{0}", n), x, y);
                }
            }
            
            b.move(x, y);
            b.cangrow = true;
            return b;
        }

        /// <summary>
        /// Signs open straight into text input with an empty buffer. close_inventory later saves
        /// the typed text into the sign.
        /// </summary>
        public void show_sign() {
            text_start("");
        }

        /// <summary>
        /// Draws the cauldron frame, using the lit picture when extra.st is non-zero. It adds a
        /// drop slot for a held stack and, while cooking, a second slot showing the result's
        /// picture at a fraction tied to progress.
        /// </summary>
        public void show_cauldron() {

            Icon b;
            // The frame's click handler is click_cauldron, which only reacts below y 183 on
            // screen.
            if (extra.st != 0) {
                b = gui.icon_add(Mtexture.findadd("blocks/cauldron_ui_on.png"), width / 2 - 150, 80, 300, 300, click_cauldron, 1);
            } else {
                b = gui.icon_add(Mtexture.findadd("blocks/cauldron_ui.png"), width / 2 - 150, 80, 300, 300, click_cauldron, 1);
            }
            b.nohover = true;
            int x = width / 2 - CELLWIDTH / 2;
            int y = 250;
            b = gui.icon_add(Mtexture.findadd("blocks/border.png"), x, y - CELLWIDTH, CELLWIDTH, CELLWIDTH, click_projectile, null);

            y += CELLHEIGHT + 10;
            // Cooking state is parsed from the block's JSON on each redraw, so update's
            // extra_modified path keeps the progress current.
            MixData mdata = MixData.FromString(extra.json);
            if (mdata.cooking > 0) {
                b = gui.icon_add(Mtexture.findadd("blocks/border.png"), x,
                    y - CELLWIDTH, CELLWIDTH, CELLWIDTH, click_projectile, null);
                string fn = Blockdb.sidefile(mdata.result);
                // pc is the completed fraction. For example, cooking 30 of total 120 gives 0.25,
                // and the texture receives 0.75.
                float pc = (float)mdata.cooking / (float)mdata.total;
                b = gui.icon_add(new Mtexture(fn, 1.0f - pc), x,
                    y - CELLWIDTH, CELLWIDTH, CELLWIDTH, null, null);
            }
        }

        /// <summary>
        /// A 9 by 4 grid drawn below the inventory at basechest. A single background icon catches
        /// clicks for the whole grid, and click_chest works out the cell from the position.
        /// </summary>
        public void show_chest() {
            // Drawn before the cell icons, so it sits underneath them.
            gui.icon_add(null, basex, basechest, CELLWIDTH * 9, 4 * CELLHEIGHT, click_chest, null);
            int i, j;
            for (j = 0; j < 4; j++) {
                for (i = 0; i < 9; i++) {
                    Stack ck = extra.contents_get(i + j * 9);
                    draw_anitem(ck, basex + i * CELLWIDTH + 6,
                        j * CELLHEIGHT + 6 + basechest, null, false, true);
                }
            }
        }

        /// <summary>
        /// Draws the aiming board and the target marker at the stored cx/cy offset. Above it is a
        /// single ammo slot that shows the block's contents slot 0 when present.
        /// </summary>
        public void show_catapult() {
            int x = width / 2 - 150;
            int y = 280;
            catgrid = gui.icon_add(Mtexture.findadd("blocks/catapult_ui.png"), x, y, 300, 300, click_catapult, 1);
            // The marker is moved back by 16 pixels on each axis from the stored point.
            gui.icon_add(Mtexture.findadd("blocks/catapult_at.png"), x + extra.cx - 16, y + extra.cy - 16, 128, 128, null, null);
            gui.icon_add(Mtexture.findadd("blocks/border.png"), x, y - CELLWIDTH, CELLWIDTH, CELLWIDTH, click_projectile, null);
            Stack ck = extra.contents_get(0);
            if (ck != null) {
                draw_anitem(ck, x + 6, y - CELLWIDTH + 6, null, false, false); ;
            }
        }

        /// <summary>
        /// The icon's obj holds the fashion slot number (0 to 2) set by show_armour. It is boxed as
        /// an int, so the cast here must stay int.
        /// </summary>
        public bool click_fashion(Icon b, int x, int y, int flags) {
            int dim = (int)b.obj;
            Loger.log("Click {0}", dim);
            do_pickdrop("fashion", dim, flags);
            refresh();
            return true;
        }

        /// <summary>
        /// Draws three fashion slots stacked vertically, left of the inventory, each one cell
        /// apart. Each border icon carries its slot index for click_fashion.
        /// </summary>
        public void show_armour() {
            if (!Reality.world_and_player()) {
                return;
            }
            Player p = Reality.me;
            int x = width / 2 - CELLWIDTH * 11 / 2;
            int y = 20;
            int sz = CELLWIDTH;

            int gap = 0;
            y += CELLHEIGHT + 32;
            // The item picture is inset 4 pixels inside the border.
            gui.icon_add(Mtexture.findadd("blocks/border.png"), x, y - sz, sz, sz, click_fashion, 0);
            Stack worn = p.fashion_get(0);
            draw_anitem(worn, x + 4, y - sz + 4, null, false, true);
            y += sz + gap;
            gui.icon_add(Mtexture.findadd("blocks/border.png"), x, y - sz, sz, sz, click_fashion, 1);
            worn = p.fashion_get(1);
            draw_anitem(worn, x + 4, y - sz + 4, null, false, true);
            y += sz + gap;
            gui.icon_add(Mtexture.findadd("blocks/border.png"), x, y - sz, sz, sz, click_fashion, 2);
            worn = p.fashion_get(2);
            draw_anitem(worn, x + 4, y - sz + 4, null, false, true);
        }


        /// <summary>
        /// Shown when a wand is held. Clicking it opens the spells menu through click_spellbook.
        /// </summary>
        public void show_spellbook() {
            Loger.log("gwin: gui.text_clear from show_spellbook");
            int x = width / 2;
            int y = 280;
            Mtexture im = Mtexture.findadd("blocks/spellbook.png");
            x -= im.width / 2;
            gui.icon_add(im, x, y - CELLWIDTH, im.width, im.height, click_spellbook, null);
            gui.text_clear();
        }

        /// <summary>
        /// Leaves the spell page for the spells menu. isspells is cleared first so do_refresh is no
        /// longer blocked.
        /// </summary>
        public void button_back() {
            isspells = false;
            close_uform();
            Menus.spells_menu();
        }
        /// <summary>
        /// Shows every spell, including hidden ones, on the next redraw. Nothing in this class sets
        /// allspells back to false.
        /// </summary>
        public void button_all() {
            Loger.log("Button all");
            allspells = true;
            gui.top();
            refresh();
        }

        /// <summary>
        /// Called with the chosen spell line. A spell object starts its shape animation from
        /// segment 0 for 8 seconds. The text lines (null obj) only close the page. In both cases
        /// the inventory closes.
        /// </summary>
        public void line_cb(Object obj) {
                    Loger.log("gwin: gui.text_clear from line_cb");
            gui.text_clear();
            if (obj !=null) {
                Aspell spell = (Aspell)obj;
                show_aspell = spell;
                show_upto = 0;
                spell_erase = DateTime.UtcNow.AddSeconds(8);
            }

            close_inventory();
        }

        /// <summary>
        /// Handles menu commands. Palette categories reach the creative table only through the
        /// final subset assignment, since most have no branch of their own. The prune request runs
        /// before any command.
        /// </summary>
        public void menu_cb(Object obj) {
            String cmd = (String)obj;
            Reality.do_prune();
            // "close" leaves both the creative palette and the quests page.
            if (cmd == "close") {
                iscreative = false;
                isquests = false;
            }
            if (cmd == "worlds") {
                View.start_close();
            }
            if (cmd == "exit") {
                View.start_exit();
            }
            if (cmd == "tutorial") {
                Menus.tutorial_menu();
            }
            if (cmd == "blocks") {
                iscreative = true;
                subset = "blocks";
                isquests = false;
            }
            if (cmd == "cuboids") {
                Reality.cuboids_menu();
            }
            if (cmd == "settings") {
                Menus.settings_menu();
            }
            if (cmd == "quests") {
                Menus.quests_menu();
            }
            if (cmd == "stories") {
                Menus.stories_menu();
            }
            if (cmd == "cuboidedit") {
                Menus.cuboid_editmenu();
            }
            // Set for every command, so after "close" or "settings" the subset holds that string
            // until a category is chosen.
            subset = cmd;
            refresh();
        }

        /// <summary>
        /// Static, so the NPC menu open in one Ui instance is the one seen by all.
        /// </summary>
        static Menu npcmenu = null;

        /// <summary>
        /// The argument is the option index given to text_add_wrap, or -1 for the repeat-intro
        /// line. Picking an option echoes it, sends its action to the server and closes the
        /// inventory.
        /// </summary>
        public void npcmenu_cb(Object obj) {
            int index = (int)obj;
            Loger.log("npcMENU CB {0}", index);
            // -1 repeats the intro and returns without closing, so the player can still choose.
            if (index == -1) {
                Reality.scroll_add(string.Format("{0}: {1}", npcmenu.npcname, npcmenu.intro));
                return;
            }
            Loger.log("npcMENU SELECTED ANSWER: {0}", npcmenu.options[index].answer);
            Reality.scroll_add_silent(string.Format("you: {0}", npcmenu.options[index].answer));
            // Sends the option's action field, not its displayed answer.
            View.client.send_eventbag(new EventBag(EventID.Menupick, npcmenu.options[index].action));
            close_inventory();
        }

        /// <summary>
        /// Lays out one wrapped line per option on a parchment window, using the option's list
        /// position as its callback value. It then adds the repeat-intro line with value -1.
        /// </summary>
        public void show_npcmenu() {
            Vtexture hh = Vtexture.findadd("blocks/parchment.png");
            int n = npcmenu.count();
            int gap = 30;
            int i = 0;

            int winh = (int)(n * gap * 1.4f);
            winh = 0;
            int buffer = 10;
            gui.mwin = new Gwindow(width / 2 - hh.width / 2, height - winh - 10 - height / 3,
                hh.width, winh, gap, buffer, hh);
            gui.mwin.gap = 0;
            foreach (Moption opt in npcmenu.options) {
                gui.mwin.text_add_wrap(opt.answer, i, 45);
                i++;
            }
            // Value -1 is what npcmenu_cb reads as the repeat-intro request.
            gui.mwin.text_add_wrap("<Repeat Introduction>", -1, 45);

            gui.menu_upload();
            gui.mwin.text_cb = npcmenu_cb;
        }

        public void draw_uform() {
            gui.draw_uform(uform);
        }

        public void draw_utable() {
            utable.update(gui);
        }

        /// <summary>
        /// Builds the main menu whose entries send their command strings to menu_cb. Blocks and
        /// Cuboids appear only for creative players.
        /// </summary>
        public void show_menu() {
            // The count must match the menu_add calls below: 5 fixed items, plus 2 in creative
            // mode, plus 1 during cuboid edit.
            int n = 5;
            if (Reality.me != null && Reality.me.iscreative) {
                n += 2;
            }
            if (Reality.iscuboidedit()) {
                n += 1;
            }
            gui.menu_start(true, n, 140);
            if (Reality.me != null && Reality.me.iscreative) {
                gui.menu_add("Blocks", "blocks");
            }
            gui.menu_add("Settings", "settings");
            gui.menu_add("Quests", "quests");
            gui.menu_add("Stories", "stories");
            if (Reality.me != null && Reality.me.iscreative) {
                gui.menu_add("Cuboids", "cuboids");
            }
            if (Reality.iscuboidedit()) {
                gui.menu_add("Cuboid", "cuboidedit");
            }
            gui.menu_add("Worlds", "worlds");
            gui.menu_add("Shutdown", "exit");
            gui.menu_upload();
            gui.mwin.text_cb = menu_cb;
        }


        /// <summary>
        /// Switches to palette mode and offers category commands. Their strings become the subset
        /// passed to Blockdb.build_stack.
        /// </summary>
        public void show_creative() {
            iscreative = true;
            gui.menu_start(true, 7, 140);
            gui.menu_add("[Close]", "close");
            gui.menu_add("Blocks", "blocks");
            gui.menu_add("Plants", "plants");
            gui.menu_add("Gadgets", "gadgets");
            gui.menu_add("Tools", "tools");
            gui.menu_add("Creatures", "creatures");
            gui.menu_add("Decorations", "decorations");

            gui.menu_upload();
            gui.mwin.text_cb = menu_cb;
        }

        /// <summary>
        /// Static and separate from Reality.intextmode. It decides whether draw_swin adds the
        /// prompt line with the cursor.
        /// </summary>
        static bool swin_text_mode = false;
        bool isspells = false;

        /// <summary>
        /// Lists visible spells (or all, after button_all) of the type chosen by show_spellpage.
        /// Each is described against a snapshot of the inventory. The line's spell object goes to
        /// line_cb.
        /// </summary>
        public void show_spells() {
            int found = 0;
            if (Reality.me == null) {
                return;
            }
            var invlist = Reality.me.inventory.ToList();

            Loger.log("gwin: gui.text_clear from show_spells");
            gui.text_clear();

            Spell.sort();
            foreach (Aspell spell in Spell.spell_list()) {
                // Two filters: visibility (unless allspells) and an exact match on spell_type.
                if (allspells || spell.visible) {
                    Loger.log("show_spells {0} {1} {2}", spell.type, spell_type, spell.describe(invlist, false));
                    if (spell.type == spell_type) {
                        gui.text_add(spell.describe(invlist, false), spell);
                        found++;
                    }
                }
            }
            if (found < 1) {
                gui.text_add("No spells available, you need more ingredients", null);
                gui.text_add("Press 'All Spells' to find what you are missing", null);
            }
            gui.text_add("(Click on spell to see shape)", null);
            // The four buttons split the window's top edge into quarters at 0, 0.25, 0.5 and 0.75.
            gui.gwin.add_icon(0, 0, 0.25f, 0.25f, "blocks/button_back.png", button_back);
            gui.gwin.add_icon(0.25f, 0, 0.25f, 0.25f, "blocks/button_all.png", button_all);
            gui.gwin.add_icon(0.5f, 0, 0.25f, 0.25f, "blocks/button_pageup.png", gui.gwin.page_up);
            gui.gwin.add_icon(0.75f, 0, 0.25f, 0.25f, "blocks/button_pagedown.png", gui.gwin.page_down);
            gui.gwin.text_cb = line_cb;
            gui.text_upload();
        }

        /// <summary>
        /// Lists the current hints, wrapped at 42, with page buttons in the right two quarters.
        /// There is no line callback, so the lines cannot be clicked.
        /// </summary>
        public void show_quests() {
            int found = 0;
            Loger.log("gwin: gui.text_clear from show_quests");
            gui.text_clear();

            foreach (string hint in Reality.hints_get()) {
                gui.text_add_wrap(hint, null, 42);
                found++;
            }
            if (found < 1) {
                gui.text_add("No hints at the moment :-(", null);
            }
            gui.gwin.add_icon(0.5f, 0, 0.25f, 0.25f, "blocks/button_pageup.png", gui.gwin.page_up);
            gui.gwin.add_icon(0.75f, 0, 0.25f, 0.25f, "blocks/button_pagedown.png", gui.gwin.page_down);
            gui.text_upload();
        }

        /// <summary>
        /// Places the whittling target at the left edge (x 5) at half the picture's size. Its click
        /// handler is click_whittle.
        /// </summary>
        public void show_whittle() {
            int x = width / 2 - CELLWIDTH * 9 / 2;
            int y = CELLHEIGHT * 5 + 4;
            Mtexture im = Mtexture.findadd("blocks/border_axe.png");
            x = 5;
            gui.icon_add(im, x, y - CELLWIDTH, im.width / 2, im.height / 2, click_whittle, null);
        }

        /// <summary>
        /// Filter read by show_spells. It is set through show_spellpage.
        /// </summary>
        string spell_type = "none";

        bool click_spellbook(Icon b, int x, int y, int flags) {
            Menus.spells_menu();
            return true;
        }

        /// <summary>
        /// Sets the filter and spell mode, closes any form and redraws, so show_inventory picks the
        /// show_spells branch.
        /// </summary>
        public void show_spellpage(string type) {
            spell_type = type;
            isspells = true;
            close_uform();
            refresh();
        }


        /// <summary>
        /// Turns the held stack into 4 times as many of the next product: wood into the matching
        /// plank, plank into sticks. The result goes into an inventory slot and the hand is
        /// emptied. Other blocks return false and stay in hand.
        /// </summary>
        bool click_whittle(Icon b, int x, int y, int flags) {
            if (inhand == null) {
                return false;
            }
            Player p = Reality.me;
            Blockid newbid = Blockid.Oak_plank;
            // For example, 3 held oak wood produce 12 oak planks.
            int num = inhand.n * 4;
            if (inhand.blockid == Blockid.Oak_wood) {
                newbid = Blockid.Oak_plank;
            } else if (inhand.blockid == Blockid.Elm_wood) {
                newbid = Blockid.Elm_plank;
            } else if (inhand.blockid == Blockid.Ice_wood) {
                newbid = Blockid.Ice_plank;
            } else if (inhand.blockid == Blockid.Oak_wood) {
                newbid = Blockid.Oak_plank;
            } else if (inhand.blockid == Blockid.Oak_plank) {
                newbid = Blockid.Stick;
            } else if (inhand.blockid == Blockid.Elm_plank) {
                newbid = Blockid.Stick;
            } else if (inhand.blockid == Blockid.Ice_plank) {
                newbid = Blockid.Stick;
            } else {
                return false;
            }
            // The slot chosen by inventory_find_space is used as-is. The server gets a "change"
            // action with the full new count.
            int nidx = p.inventory_find_space(newbid);
            Loger.log("WHILTTLE: Chosen destination {0}", nidx);
            p.inventory_add(nidx, newbid, num, null);
            send_action("change", nidx, "inventory", new Stack(newbid, num), null);
            inhand = null;
            refresh();
            return true;
        }

        /// <summary>
        /// Puts the held stack into the open block's contents and empties the hand. This is used by
        /// the catapult and cauldron slots. The click is declined when nothing is held.
        /// </summary>
        bool click_projectile(Icon b, int x, int y, int flags) {
            if (inhand != null) {
                extra.contents_set(inhand);
                inhand = null;
                ihand = null;
                open_inventory();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the click to a chest cell with the same layout as show_chest. It is offset by
        /// basechest and checked against 9 columns and 4 rows. For example, a click at (basex +
        /// 120, basechest + 110) gives column 2, row 2, index 20.
        /// </summary>
        bool click_chest(Icon b, int x, int y, int flags) {
            x -= basex;
            x /= CELLWIDTH;
            y -= basechest;
            y = (y - 6) / CELLHEIGHT; // 6 is magic, as per else where
            if (y > 3) {
                return false;
            }
            if (x > 8) {
                return false;
            }
            int index = x + y * 9;
            do_pickdrop("block", index, flags);
            refresh();
            return true;
        }

        /// <summary>
        /// Tracks this class's own cursor state, so Cursor.Show and Hide are called only on a
        /// change and not on every redraw.
        /// </summary>
        bool showingmouse = true;
        /// <summary>
        /// Reality.showing_mouse is updated on every call, but the system cursor changes only on a
        /// transition.
        /// </summary>
        void setup_mouse(bool enable) {
            if (enable) {
                Reality.showing_mouse = true;
                if (!showingmouse) {
                    Cursor.Show();
                    Cursor.Current = System.Windows.Forms.Cursors.Default;
                    showingmouse = true;
                }
            } else {
                Reality.showing_mouse = false;
                if (showingmouse) {
                    Cursor.Hide();
                    showingmouse = false;
                }
            }
        }

        /// <summary>
        /// Seconds a hint counts as visible, measured from hint_time.
        /// </summary>
        private static int HINT_SHOW_TIME = 8;
        /// <summary>
        /// Static and initially true, so show_inventory draws the scroll window when open as well
        /// as when closed.
        /// </summary>
        private static bool show_swin = true;
        void display_hint(string msg) {
            hint_msg = msg;
            hint_time = DateTime.UtcNow;
        }
        /// <summary>
        /// Takes the next queued hint, if any, and stamps it with the current time. When more hints
        /// wait, the stamp is moved back by HINT_SHOW_TIME - 2 = 6 seconds, so this hint's measured
        /// age starts at 6 of the 8 seconds.
        /// </summary>
        void pop_hint() {
            string msg = Reality.hint_next();
            if (msg == null) {
                return;
            }
            display_hint(msg);
            Loger.log("pop_hint: hint_time is {0} queue {1}", hint_time, Reality.hint_count());
            if (Reality.hint_count() > 0) {
                hint_time = DateTime.UtcNow.Subtract(new TimeSpan(0, 0, HINT_SHOW_TIME - 2));
                Loger.log("pop_hint: hint_time is {0}", hint_time);
            }
            Loger.log("POP_HINT {0}", hint_msg);
        }

        string textprompt = "";
        UserInterface gui = new UserInterface();
        DateTime hint_time;
        string hint_msg;

        /// <summary>
        /// Takes the list lock, so it can run alongside draw_swin. It assumes draw_swin has already
        /// created the static list.
        /// </summary>
        public static void scroll_clear() {
            lock (swinlist) {
                swinlist.Clear();
            }
        }

        /// <summary>
        /// Last five chat/scroll lines, shared by all instances. It is created on the first
        /// draw_swin call.
        /// </summary>
        static private List<string> swinlist;
        /// <summary>
        /// Time the newest line arrived. draw_swin hides the window 10 seconds after it.
        /// </summary>
        public static DateTime lastscroll;
        /// <summary>
        /// Drains every pending scroll line into swinlist, keeping the newest five. The window is
        /// hidden after 10 quiet seconds unless text mode or the help line is on. Otherwise it is
        /// redrawn with an optional help line, the lines and the input prompt.
        /// </summary>
        void draw_swin() {
            int swintimeout = 10;
            float hh = 20;

            int cnt = 0;
            if (swinlist == null) {
                swinlist = new List<string>();
            }
            gui.swin_clear();
            lock (swinlist) {
                while (true) {
                    string txt = Reality.scroll_next();
                    if (txt == null) {
                        break;
                    }
                    swinlist.Add(txt);
                    lastscroll = DateTime.UtcNow;
                    // When a sixth line arrives, the oldest is dropped.
                    if (swinlist.Count() > 5) {
                        swinlist.RemoveAt(0);
                    }
                }
                // Timing out clears and uploads an empty window, then returns before the refresh
                // is scheduled.
                if (lastscroll.age().TotalSeconds > swintimeout && !Reality.intextmode && !text_always) {
                    gui.swin_clear();
                    gui.swin_upload();
                    return;
                }
                cnt = swinlist.Count();
                if (swin_text_mode) {
                    cnt++;
                }
                // Height grows with the line count. For example, 5 lines plus the prompt give 100
                // + 6 * 20 * 1.3 = 256.
                gui.swin_start(10, (int)(100 + cnt * hh * 1.3f), hh);
                if (text_always) {
                    gui.swin_add("Move=ASWD, E=Inventory, Hold left button dig, F=fly M=creative");
                }
                foreach (string line in swinlist) {
                    gui.swin_add(line);
                }
                if (swin_text_mode) {
                    gui.swin_add(textprompt + textinput + "_");
                }
                gui.swin_upload();
                // While the window is showing, it asks for another refresh one second later, so it
                // can time out without new input.
                Reality.need_refresh_at = DateTime.UtcNow.AddSeconds(1);
            }

        }

        /// <summary>
        /// Enters text mode with a prompt, which draw_swin puts before the typed text.
        /// </summary>
        public void set_input(string prompt) {
            Reality.intextmode = true;
            textprompt = prompt;
            Reality.que_refresh("input");
        }

        /// <summary>
        /// Per instance, so the guide opens at most once for each Ui object.
        /// </summary>
        bool donehelp = false;
        /// <summary>
        /// Pops a new hint only when none is stored. Nothing in this class sets hint_msg back to
        /// null.
        /// </summary>
        void show_hint() {
            if (hint_msg == null) {
                pop_hint();
                if (hint_msg != null) {
                    Loger.log("show_hint: popped {0}", hint_msg);
                }
            }
        }

        /// <summary>
        /// Redraws the whole overlay after refresh() has cleared it. The order is: the panel for
        /// the current mode, the hotbar and inventory rows, the creative palette, status balls and
        /// coins, the scroll window, crosshair and help icon, floating cauldron items, spell
        /// drawings, forms, the held stack, and then the death overlay.
        /// </summary>
        public void show_inventory() {
            int i, j;
            // Centres the 9-column grid. For example, width 1000 gives 1000 / 2 - 225 = 275. This
            // overrides the value set by resize.
            basex = width / 2 - CELLWIDTH * 9 / 2;

            Player me = Reality.me;
            Blockid held = Blockid.Air;
            if (Reality.world_and_player()) {
                held = me.current_blockid();
            }

            // Panel priority when no form is open: NPC menu, catapult, chest, cauldron, sign,
            // spells, quests, and last the armour plus main menu. Armour is left out in creative
            // mode.
            if (isopen) {
                setup_mouse(true);
                if (uform == null) {
                    // The hint check runs with the NPC menu, and also when the inventory is
                    // closed.
                    if (npcmenu != null) {
                        show_npcmenu();
                        show_hint();
                    } else if (extra != null && extra.bid == Blockid.Catapult) {
                        show_catapult();
                    } else if (extra != null && extra.bid == Blockid.Chest) {
                        show_chest();
                    } else if (extra != null && extra.bid == Blockid.Cauldron) {
                        show_cauldron();
                    } else if (extra != null && Blockdb.istext(extra.bid)) {
                        show_sign();
                    } else if (isspells) {
                        show_spells();
                    } else if (isquests) {
                        show_quests();
                    } else {
                        if (!iscreative) {
                            show_armour();
                        }
                        show_menu();
                    }
                }
                // The spells and quests pages hide the menu. Otherwise a held wand adds the
                // spellbook, and creative players get the main menu or, once the palette is
                // active, the category menu.
                if (isquests || isspells) {
                    gui.menu_clear();
                } else {
                    // A player who is not in creative mode gets the spellbook only with no form
                    // open and no spell page showing.
                    if (held == Blockid.Wand && !iscreative && !isspells && uform == null) {
                        show_spellbook();
                    }
                    if (Reality.world_and_player() && Reality.me.iscreative) {
                        if (!iscreative) {
                            show_menu();
                        } else {
                            show_creative();
                        }
                    }
                }
            } else {
                setup_mouse(false);
                show_hint();
            }
            for (j = 0; j < 4; j++) {
                if (isspells || isquests || !isopen || null != uform || null != utable) {
                    break;
                }
            }
            // Row 0 (the hotbar) is drawn whenever a world and player exist. Rows 1 to 3 are added
            // only while the plain inventory is open. The check after each row decides whether to
            // stop.
            for (j = 0; j < 4; j++) {
                if (!Reality.world_and_player()) {
                    break;
                }
                for (i = 0; i < 9; i++) {
                    var stack = me.inventory[i + j * 9];
                    bool issel = false;
                    // Marks the player's selected slot by its flat index.
                    if (Reality.me.selected == i + j * 9) {
                        issel = true;
                    }
                    draw_anitem(stack, basex + i * CELLWIDTH + 6,
                        j * CELLHEIGHT + 6, null, issel, true);
                }
                // Any overlay mode, including an NPC menu or the creative palette, stops drawing
                // after the hotbar.
                if (!isopen || isspells || isquests || iscreative || null!=uform || null!=utable || npcmenu != null) {
                    break;
                }
            }
            // The palette is rebuilt from the current subset on every redraw. It is drawn two rows
            // below the hotbar, matching map_mouse's row shift.
            if (iscreative && null == uform && null == utable) {
                creative_table = Blockdb.build_stack(subset);
                Loger.log("Build creative subset {0}", subset);
                for (j = 0; j < 8; j++) {
                    for (i = 0; i < 9; i++) {
                        Stack ck = creative_table[i + j * 9];
                        draw_anitem(ck, basex + i * CELLWIDTH + 6,
                            j * CELLHEIGHT + 6 + CELLHEIGHT * 2, null, false, true);
                    }
                }
            }
            // The health, armour and magic balls take their fill fraction as the Mtexture's second
            // argument. A plain overlay picture is drawn on top of the health and magic balls.
            if (me != null) {
                gui.icon_add(new Mtexture("blocks/health2.png", me.health), 10, 0, 70, 70, null, null);
                gui.icon_add(Mtexture.findadd("blocks/health3.png"), 10, 0, 70, 70, null, null);
                gui.icon_add(new Mtexture("blocks/armor_ball.png", me.shieldfn2()), 10, 0, 70, 70, null, null);
                gui.icon_add(new Mtexture("blocks/magic1.png", me.magic), width - 80, 0, 70, 70, null, null);
                gui.icon_add(Mtexture.findadd("blocks/magic2.png"), width - 80, 0, 70, 70, null, null);
                // The air bar appears only below full oxygen. Hydrogen shares the same screen
                // position, so when both show, the hydrogen bar is drawn over the oxygen one.
                if (me.oxygen < 1f) {
                    // air bar 
                    gui.icon_add(new Mtexture("blocks/air1.png", me.oxygen), width - 160, 0, 70, 70, null, null);
                    gui.icon_add(Mtexture.findadd("blocks/magic2.png"), width - 160, 0, 70, 70, null, null);
                }
                if (me.hydrogen <1f && me.hydrogen>0f) {
                    // air bar 
                    gui.icon_add(new Mtexture("blocks/air1.png", me.hydrogen), width - 160, 0, 70, 70, null, null);
                    gui.icon_add(Mtexture.findadd("blocks/magic2.png"), width - 160, 0, 70, 70, null, null);
                }
                // show some coins
                Stack coins = null;
                // If several coin stacks exist, the last one found is the one shown.
                foreach (Stack s in me.inventory) {
                    if (s != null && s.blockid == Blockid.Coin) {
                        coins = s;
                    }
                }
                if (coins != null) {
                    draw_anitem(coins, width - 80 + CELLWIDTH / 2, 80, null, false, true);
                }
            }
            // Because show_swin starts true, the scroll window is drawn in both states.
            if (!isopen || show_swin) {
                draw_swin();
            }
            string crosshair;
            // Creative players get a different crosshair picture. No crosshair is shown while the
            // overlay is open.
            if (!isopen) {
                crosshair = "blocks/crosshair.png";
                if (me!=null && me.iscreative) {
                    crosshair = "blocks/crosshair2.png";
                }
                gui.icon_add(Mtexture.findadd(crosshair), width / 2 - 16, height / 2 - 16, 32, 32, null, null);
            }
            gui.icon_add(Mtexture.findadd("blocks/help.png"), width-80+CELLWIDTH/2, 180, 50, 50, null, null);

            // Mark-and-sweep over floating icons: everything is unmarked, each cauldron stack then
            // re-marks the floating entry with the same block id, and unmarked entries are deleted
            // at the end.
            lock (floating) {
                foreach (var fl in floating) {
                    fl.keep = false;
                }
            }
            int gx = 200;
            // gy starts from the row loop's final j. Each new entry is recorded at the advanced
            // spot (gx + 50, 350), and update() moves its icon there.
            int gy = j;
            // Floating items exist only for an open cauldron. For other panels, stale entries
            // remain until update() clears them when the overlay closes.
            if (extra != null && extra.bid == Blockid.Cauldron) {
                int n = 0;
                foreach (Stack stk in extra.contents_list()) {
                    if (stk == null || stk.n == 0) {
                        continue;
                    }
                    bool found = false;
                    lock (floating) {
                        foreach (var fl in floating) {
                            // A match keeps its animated position but gets a new icon with the
                            // current count, and the old icon is deleted.
                            if (fl.keep == false && fl.stack.blockid == stk.blockid) {
                                fl.stack.n = stk.n;
                                fl.keep = true;
                                Icon ns = draw_anitem(stk, (int)fl.x, (int)fl.y, floating_cb, false, false);
                                gui.icon_del(fl.icon);
                                fl.icon = ns;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found == true) {
                        continue;
                    }
                    // New ingredients start at gx, which begins at 200 and moves 50 to the right
                    // for each one added.
                    Icon b = draw_anitem(stk, gx, gy, floating_cb, false, false);
                    if (b != null) {
                        n++;
                        gx += 50;
                        gy = 350;
                        lock (floating) {
                            floating.Add(new Floating(gx, gy, b, stk));
                        }
                    }
                }
                // Removals are collected first and applied afterwards, so the list is not changed
                // while it is being iterated.
                List<Floating> delme = new List<Floating>();
                lock (floating) {
                    foreach (var fl in floating) {
                        if (fl.keep == false) {
                            delme.Add(fl);
                        }
                    }
                }
                lock (floating) {
                    foreach (var fl in delme) {
                        gui.icon_del(fl.icon);
                        floating.Remove(fl);
                    }
                }
            }
            // Spell shapes and gesture traces are drawn after the floating items. Forms and the
            // held stack are drawn after them.
            draw_spell(show_aspell);
            if (uform != null) {
                draw_uform();
            }
            if (utable != null) {
                draw_utable();
            }
            // The held stack is drawn centred on the last mouse position and marked on top. Its
            // icon is kept in ihand so drag() can move it without a full redraw.
            if (inhand != null) {
                ihand = draw_anitem(inhand, mx - CELLWIDTH / 2, my - CELLWIDTH / 2, null, false, true);
                ihand.ontop = true;
                ihand.inhand = true;
            } else {
                ihand = null;
            }
            // The death picture is centred over everything else once the player is dead.
            if (Reality.world_and_player() && Reality.me.dead) {
                Mtexture hh = Mtexture.findadd("blocks/dead.png");
                gui.icon_add(hh, width / 2 - hh.width / 2, height / 2 - hh.height / 2, hh.width, hh.height, null, null);
            }
            // Pushes the rebuilt icon set to the gui once all drawing is done.
            gui.update();
        }


        /// <summary>
        /// Ingredient icons that bounce inside the cauldron panel. Both update() and show_inventory
        /// change this list, so every access takes its lock.
        /// </summary>
        private List<Floating> floating = new List<Floating>();
        /// <summary>
        /// Draws the last gesture trace from one third of the screen, then the chosen spell's shape
        /// from the centre. The spell animates: each call reveals another tenth of a segment. The
        /// spell's segments start at the screen centre, and the two disc icons are drawn
        /// afterwards.
        /// </summary>
        void draw_spell(Aspell sp) {
            int segments = 0;
            int onseg = 0;
            cx = width / 3;
            cy = height / 3;
            // Grows on every draw, including ones where no spell is shown.
            show_upto += 0.1f;
            // Gesture traces are drawn in full (part 1.0) with no animation.
            if (glist != null) {
                if (glist.Count() > 0) {
                    gui.icon_add(Mtexture.findadd("blocks/turtle_start.png"), cx, cy, 40, 40, 0);
                }
                foreach (Gesture gest in glist) {
                    draw_turtle(gest.dir, gest.len, 1.0);
                }
            }
            cx = width / 2;
            cy = height / 2;
            if (sp != null) {
                segments = sp.gdir.Count() + 1;
                foreach (Segment seg in sp.gdir) {
                    // With show_upto 2.3, segments 0 and 1 are drawn in full, segment 2 at 0.3 of
                    // its length, and segment 3 stops the loop.
                    if (onseg > show_upto) {
                        break;
                    }
                    double len = 90.0;
                    if (seg.isshort) {
                        len = 35;
                    }
                    double part = 1.0;
                    // Only the segment whose index equals the whole part of show_upto is drawn
                    // partly.
                    if (onseg == (int)show_upto) {
                        part = show_upto - Math.Floor(show_upto);
                    }
                    draw_turtle(seg.dir, len, part);
                    onseg++;
                }
                gui.icon_add(Mtexture.findadd("blocks/magic1.png"), cx - 20, cy - 20, 40, 40, 0);
                cx = width / 2;
                cy = height / 2;
                gui.icon_add(Mtexture.findadd("blocks/turtle_start.png"), cx - 20, cy - 20, 40, 40, 0);
            }
            // segments is the count plus one, so redraws continue one step past the last segment.
            // With no spell, segments stays 0 and no redraw is requested.
            if (show_upto < segments) {
                Reality.need_refresh = true;
            }
        }

        /// <summary>
        /// Directions are eighths of a full turn: dir 2 is a quarter turn, which gives (0, len).
        /// The length is scaled by part before the offset is converted to whole pixels.
        /// </summary>
        void draw_turtle(int dir, double len, double part) {
            double ang = 2 * Math.PI * dir / 8;
            len *= 1; // arbitrary
            len *= part;
            double xx = Math.Cos(ang) * len;
            double yy = Math.Sin(ang) * len;
            draw_line((int)xx, (int)yy);
        }

        /// <summary>
        /// Draws a wire picture rotated to point along (x, y). It is 10 pixels wider and longer
        /// than the step, then the pen (cx, cy) moves to the end so the next segment joins on.
        /// </summary>
        void draw_line(int x, int y) {
            float len = (float)Math.Sqrt(Math.Pow(x,2) + Math.Pow(y,2));
            // Subtracting a quarter turn lines the picture's long axis up with the step direction.
            float ang = (float)(Math.Atan2(y, x) - (Math.PI / 2));
            gui.icon_add(Mtexture.findadd("blocks/wire_on.png"), cx - 5, cy - 5, 10, (int)(len + 10), ang);
            cx += x;
            cy += y;
        }

        /// <summary>
        /// Cell pitch used for layout and for turning pixels into slot indices. Changing it moves
        /// every grid and hit test together.
        /// </summary>
        int CELLWIDTH = 50;
        int CELLHEIGHT = 50;
        /// <summary>
        /// Left edge of the 9-column grid, set by resize and show_inventory and used by map_mouse
        /// and click_chest.
        /// </summary>
        int basex;
        int basechest = 300;
        int mx, my;
        int cx, cy;

        /// <summary>
        /// Static, so every instance lays out against the last size given to resize.
        /// </summary>
        public static int width;
        public static int height;

        bool iscreative;
        bool isquests;
        bool allspells;
        bool text_always;

        /// <summary>
        /// Stack carried by the cursor. do_pickdrop and the click handlers change it, and
        /// close_inventory reports it as thrown.
        /// </summary>
        Stack inhand = null;

        string textinput = "";

        double tottime = 0;

        Aspell show_aspell = null;
        double show_upto = 0;
        /// <summary>
        /// Icon of the held stack from the last redraw, or null. drag() moves it between redraws.
        /// </summary>
        Icon ihand = null;
        /// <summary>
        /// The catapult board icon, kept so click_catapult can measure the aim point relative to
        /// it.
        /// </summary>
        Icon catgrid = null;
        public bool is_open() {
            return isopen;
        }
        /// <summary>
        /// Data of the block whose panel is open, or null. It decides which panel show_inventory
        /// draws and supplies the position sent with each action.
        /// </summary>
        Extra extra = null;
        UForm uform = null;
        /// <summary>
        /// Form waiting for refresh() to install it once the current form is gone.
        /// </summary>
        UForm uform_next = null;
        Utable utable = null;
        bool isopen = false;
        Stack hover_stk = null;

        /// <summary>
        /// Static gesture trace drawn by draw_spell until spell_erase passes.
        /// </summary>
        static List<Gesture> glist = null;
        /// <summary>
        /// Shows a gesture trace for 5 seconds and redraws at once. update() then clears it.
        /// </summary>
        public void show_spell(List<Gesture> list) {
            glist = list;
            spell_erase = DateTime.UtcNow.AddSeconds(5);
            refresh();
        }
    }
}
