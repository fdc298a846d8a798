/*
 * Runs the game's menu screens. Each menu builds a UForm or Utable, registers a callback and hands
 * it to View.ui; the callback reads the pressed fields, then opens the next menu or acts on
 * Reality, World or the server client. The main path runs login_form, login_cb, a login thread,
 * login_done and start_menu, then the join or create callbacks, which end in start_user to start a
 * local server when needed and connect. Cuboid menus page through local .blk files or a web search
 * and copy chosen results into the cuboids folder. Static fields carry a choice from one menu to a
 * later callback, such as the sharing flag, the player chosen for access and the script editor
 * that menu_idle watches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using JalranoLib;
using balls.world;
using Shared;
using System.Threading;
using System.Diagnostics;
using System.Text;
using OpenTK;
using balls.server;

namespace balls.ui
{
    public class Menus
    {
        /// <summary>
        /// Lock object for the editor fields. block_script_cb writes them from a form callback and
        /// menu_idle reads and clears them, so both take this lock.
        /// </summary>
        static string notepad_lock = "mylock";

        /// <summary>
        /// The form most recently built here. Most builders overwrite it, so it holds only the
        /// latest menu and not any earlier one.
        /// </summary>
        private static UForm uform;
        /// <summary>
        /// Set by cuboidmenu_cb before the local cuboid list is shown. When true, a picked cuboid
        /// goes to do_share for upload; when false, it is loaded into the world. do_share resets it
        /// to false.
        /// </summary>
        private static bool isshare = false;
        /// <summary>
        /// The cuboid file chosen for sharing. It is kept here because the description arrives
        /// later, in do_share_cb.
        /// </summary>
        private static string share_fname;
        /// <summary>
        /// The username picked in menu_access_cb, read by user_access_cb when an access level
        /// button is pressed.
        /// </summary>
        private static string whom;
        /// <summary>
        /// The external editor process started for a script block, or null when no edit is pending.
        /// menu_idle polls HasExited and then writes the file back into the block.
        /// </summary>
        private static Process notepad;
        /// <summary>
        /// The temp file the editor works on and the block it belongs to. Both are only meaningful
        /// while notepad is non-null.
        /// </summary>
        private static string notepad_file;
        private static Extra notepad_ex;

        /// <summary>
        /// Shows the login form, prefilled from the user info saved on disk. A non-empty msg adds a
        /// Warning label row first; login_main and friends_worlds use this to show a server
        /// refusal. Submitting goes to login_cb.
        /// </summary>
        public static void login_form(string msg)
        {
            Loger.log("Setup login form");
            UserInfo uinfo = UserInfo.load_disk();

            uform = new UForm();
            if (msg.Length > 0)
            {
                uform.add("", "Warning", msg, InputType.Label);
            }
            uform.add("user", "Username", uinfo.user);
            uform.add("pass", "Password", uinfo.pass);
            uform.add("login", "Login", "", InputType.Submit);
            uform.set_cb(login_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Lists one page of .blk files from the cuboids folder, creating the folder first if
        /// needed. The search text does not filter anything; it only rides along in PageInfo so
        /// paging keeps it. Files without .blk in the name are skipped and not counted.
        /// </summary>
        public static void cuboids_search(string search, int page)
        {
            PageInfo pinfo = new PageInfo(page);
            Reality.path("cuboids").create_path_if();
            string[] list = System.IO.Directory.GetFiles(Reality.path("cuboids"));
            int pagesize = 12;

            // testing
            foreach(string f in list)
            {
                Loger.log("Cuboid found {0}", f);
            }
            // just get everything for now
            int start = pagesize * page;
            // cnt is the 1-based index among .blk files only. With pagesize 12 and page 1, start
            // is 12, so files 13 through 24 are kept; page 0 keeps files 1 through 12.
            int cnt = 0;
            List<string> flist = new List<string>();
            for (int i = 0; i < list.Count(); i++)
            {
                if(list[i].file_only().Contains(".blk"))
                {
                    cnt++;
                    if (cnt > start && cnt <= start + pagesize)
                    {
                        flist.Add(list[i].file_only());
                        Loger.log("cuboids_search, page={0} adding {1} {2}",page,cnt,list[i]);
                    }
                }
            }
            // total is the count of all .blk files found, not just the ones on this page.
            pinfo.total=cnt;
            pinfo.search=search;
            cuboid_page(flist, cuboid_selected,pinfo);

        }

        /// <summary>
        /// Table callback for the local cuboid list. Paging calls cuboids_search again with the
        /// search text carried in PageInfo. pageup stops at page 0, but pagedown has no upper
        /// bound, so going past the end shows an empty page. A selection builds the full path under
        /// cuboids and then shares or loads the cuboid, depending on isshare.
        /// </summary>
        public static void cuboid_selected(object oinfo, string action, string name)
        {
            PageInfo pinfo = (PageInfo)oinfo;
            switch (action)
            {
                case "pageup":
                    pinfo.page--;
                    if (pinfo.page < 0) pinfo.page = 0;
                    cuboids_search(pinfo.search,pinfo.page);
                    break;
                case "pagedown":
                    pinfo.page++;
                    cuboids_search(pinfo.search,pinfo.page);
                    break;
                case "quit":
                    break;
                case "selected":
                    Loger.log("Selected cuboid {0} so insert it next", name);
                    string fname = "cuboids/" + name;
                    fname = Reality.path(fname);
                    Loger.log("Loading {0}", fname);
                    if (isshare)
                    {
                        do_share(fname);
                    }
                    else
                    {
                        Reality.load_cuboid(fname);
                    }
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Starts the sharing flow: it stores the file, keeps the UI open and asks for a
        /// description, which do_share_cb then uploads. isshare is cleared right after the prompt
        /// is shown, so the next cuboid pick loads unless Share is pressed again.
        /// </summary>
        private static void do_share(string fname)
        {

            share_fname = fname;
            View.ui.keep_ui(true);
            simple_input("Description? ", do_share_cb);
            isshare = false;
        }
        // i.e. callback after description entered
        private static void do_share_cb(string description)
        {
            // Runs once the description is entered. It uploads share_fname under its bare cuboid
            // name with the description, and only logs the reason text that comes back.
            string reason;

            Loger.log("Sending this cuboid to our network account {0} {1}", share_fname, description);

            balls.lib.webstuff.send_cuboid(share_fname,Cuboid.name_only(share_fname.file_only()),description, out reason);
            Loger.log("upload: result was {0}", reason);
        }

        /// <summary>
        /// Lets the player toggle quest mode for the current world. The Bool field starts from the
        /// world settings, and tutorial_cb applies the result.
        /// </summary>
        public static void tutorial_menu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("close", "[Close]", "true", InputType.Submit);

            uform.add("tutorial", "Quest Mode", Reality.world.wset.istutorial == true ? "true" : "false", InputType.Bool);

            uform.set_cb(tutorial_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Builds the in-world settings form. The Creative and Peaceful rows appear only when a
        /// player and a world exist, yet settings_cb reads both fields either way. The four Submit
        /// rows open sub-menus from settings_cb.
        /// </summary>
        public static void settings_menu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("close", "[Close]", "true", InputType.Submit);


            if (Reality.me != null)
                uform.add("creative", "Allow Creative", Reality.me.mode_string(), InputType.Bool);

            if (Reality.world != null)
                uform.add("peaceful", "Peaceful", Reality.world.peaceful_get() == true ? "true" : "false", InputType.Bool);

            uform.add("access", "Access", "true", InputType.Submit);
            uform.add("invite", "Invite", "true", InputType.Submit);
            uform.add("volume", "Volume", "true", InputType.Submit);

            uform.add("webcam", "Webcam", "true", InputType.Submit);


            uform.set_cb(settings_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Category picker for spells. Each button has the value true, and spells_cb opens the page
        /// for whichever one was pressed.
        /// </summary>
        public static void spells_menu()
        {
            uform = new UForm();
            uform.add("armour", "Armour", "true", InputType.Submit);
            uform.add("weapon", "Weapons", "true", InputType.Submit);
            uform.add("decoration", "Decorations", "true", InputType.Submit);
            uform.add("tool", "Tools", "true", InputType.Submit);
            uform.add("gadget", "Gadgets", "true", InputType.Submit);
            uform.add("block", "Blocks", "true", InputType.Submit);
            uform.add("misc", "Misc", "true", InputType.Submit);

            uform.set_cb(spells_cb);
            View.ui.doform(uform);
        }

        public static void spells_menu_select(string m)
        {
            // show all the spells that are that material 
            View.ui.show_spellpage(m);
        }

        /// <summary>
        /// Escape does nothing. The checks run in order and the first pressed button wins; when
        /// none of the listed ones is true, which includes the Blocks button, the block page opens.
        /// </summary>
        public static void spells_cb(UForm uform)
        {
            if(uform.isescape)
            {
                return;
            }
            if (uform.istrue("armour"))
                spells_menu_select("armour");
            else if (uform.istrue("weapon"))
                spells_menu_select("weapon");
            else if (uform.istrue("decoration"))
                spells_menu_select("decoration");
            else if (uform.istrue("tool"))
                spells_menu_select("tool");
            else if (uform.istrue("gadget"))
                spells_menu_select("gadget");
            else if (uform.istrue("misc"))
                spells_menu_select("misc");
            else 
                spells_menu_select("block");
        }

        /// <summary>
        /// Lists Add New plus one button per story in the current world. Each story button is named
        /// story:&lt;sid&gt;, so stories_cb can map a press back to a story id.
        /// </summary>
        public static void stories_menu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("add", "Add New", "true", InputType.Submit);

            if (Reality.inworld)
            {
                List<Detail> stories = Reality.world.details.get_list();
                foreach (Detail d in stories)
                {
                    uform.add("story:" + d.sid, d.title, "true", InputType.Submit);
                }
            }
            uform.set_cb(stories_cb);
            View.ui.doform(uform);
        }


        /// <summary>
        /// Offers Skip quest; quest_cb sends the skip to the server.
        /// </summary>
        public static void quests_menu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("next", "Skip quest", "true", InputType.Submit);
            uform.set_cb(quest_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Applies the Quest Mode toggle to the world and closes the inventory view.
        /// </summary>
        public static void tutorial_cb(UForm uform)
        {
            Reality.world.set_tutorial(uform.istrue("tutorial"));
            View.close_inventory();
        }

        /// <summary>
        /// Applies the peaceful and creative settings. It then opens the sub-menu for each button
        /// that reports true, in the order access, volume, webcam, invite.
        /// </summary>
        public static void settings_cb(UForm uform)
        {
            if (uform == null)
            {
                return;
            }
            Reality.world.peaceful_set(uform.istrue("peaceful"));
            bool wantscreative = uform.istrue("creative");
            // Trial accounts, flagged in login_main from the plan, cannot turn creative on. The
            // request is turned into false with a message, and mode_set still runs with false.
            if (Reality.istrial)
            {
                if (wantscreative)
                {
                    wantscreative = false;
                    Reality.scroll_add("Sorry purchase required for creative mode");
                }
            }

            Reality.me.mode_set(wantscreative);
            View.close_inventory();
            if (uform.istrue("access"))
            {
                menu_access();
            }
            if (uform.istrue("volume"))
            {
                menu_volume();
            }
            if (uform.istrue("webcam"))
            {
                menu_webcam();
            }
            if (uform.istrue("invite"))
            {
                invite_access();
            }
        }

        /// <summary>
        /// Form for typing a player name. menu_invite_cb sends the friend request and then returns
        /// to the shared worlds menu.
        /// </summary>
        public static void invite_access()
        {
            UForm uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("player", "Player", "", InputType.Text);
            uform.add("Add", "Add", "", InputType.Submit);

            uform.set_cb(menu_invite_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Adds one button per player in the world. All of them share the field name submit and
        /// carry the username as their value, and menu_access_cb reads that field to learn who was
        /// picked.
        /// </summary>
        public static void menu_access()
        {
            UForm uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            foreach (Player p in Reality.world.players_list())
            {
                uform.add("submit", p.username, p.username, InputType.Submit);
            }
            uform.set_cb(menu_access_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Shows the four volume channels as text fields holding their current values.
        /// menu_volume_cb stores all four and then saves.
        /// </summary>
        public static void menu_volume()
        {
            UForm uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);

            uform.add("music", "Music", Reality.get_volume("music"), InputType.Text);
            uform.add("interaction", "Interaction", Reality.get_volume("interaction"), InputType.Text);
            uform.add("monsters", "Monsters", Reality.get_volume("monsters"), InputType.Text);
            uform.add("talk", "Talk", Reality.get_volume("talk"), InputType.Text);

            uform.add("Save", "Save", "", InputType.Submit);

            uform.set_cb(menu_volume_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Webcam on/off form. A missing or empty setting is shown as false, so the Bool field
        /// always starts as true or false.
        /// </summary>
        public static void menu_webcam()
        {
            UForm uform = new UForm();
            string datb = Reality.settings_get("webcam");
            if (datb == null) datb = "false";
            if (datb == "") datb = "false";

            uform.add("close", "[Close]", "true", InputType.Submit);

            uform.add("webcam", "Enable", datb, InputType.Bool);

            uform.add("Save", "Save", "", InputType.Submit);

            uform.set_cb(menu_webcam_cb);
            View.ui.doform(uform);
        }



        /// <summary>
        /// Stores the chosen player in whom and shows the three access levels; user_access_cb sends
        /// the choice.
        /// </summary>
        public static void menu_access_cb(UForm uform)
        {
            UForm ua = new UForm();
            whom = uform.get_field("submit");
            ua.add("close", "[Close]", "true", InputType.Submit);

            ua.add("set_look", "Look Only", "true", InputType.Submit);
            ua.add("set_build", "Play Only", "true", InputType.Submit);
            ua.add("set_creative", "Creative", "true", InputType.Submit);
            ua.set_cb(user_access_cb);
            View.ui.doform(ua);
        }

        public static void menu_volume_cb(UForm uform)
        {
            Reality.set_volume("music", uform.get_field("music"));
            Reality.set_volume("interaction", uform.get_field("interaction"));
            Reality.set_volume("monsters", uform.get_field("monsters"));
            Reality.set_volume("talk", uform.get_field("talk"));
            Reality.save_volume();
        }

        /// <summary>
        /// Stores the webcam setting and calls webcam.start(0) only when the setting reads back as
        /// true. Turning the webcam off here only stores the setting.
        /// </summary>
        public static void menu_webcam_cb(UForm uform)
        {
            Reality.settings_set("webcam", uform.get_field("webcam"));
            if (Reality.settings_get("webcam") == "true")
            {
                Reality.webcam.start(0);
            }
        }

        public static void menu_invite_cb(UForm uform)
        {
            string playername = uform.get_field("player");
            send_invite(playername);
            shared_menu();
        }

        /// <summary>
        /// Asks the server to add whom as a friend. The info text of any reply is written to the
        /// scroll quietly.
        /// </summary>
        private static void send_invite(string whom)
        {
            string url = string.Format(Reality.ROOTURL + "/user/cmd.ashx?user={0}&token={1}&friend={2}&cmd=friend_add", Reality.uinfo.user, Reality.login_token, urlencode(whom));
            Jresponse j = url_jresponse(url);
            if (j != null)
                Reality.scroll_add_silent(j.info);
            return;

        }

        /// <summary>
        /// Fetches the account's friend list as one comma-separated data string. A null reply or
        /// null data gives an empty list, and empty entries are dropped, so a,,b, becomes [a, b].
        /// </summary>
        private static List<string> get_friends()
        {
            List<string> retval = new List<string>();
            string url = string.Format(Reality.ROOTURL + "/user/cmd.ashx?user={0}&token={1}&cmd=friends_get", Reality.uinfo.user, Reality.login_token );

            Jresponse j = url_jresponse(url);
            if (j == null)
            {
                Loger.log("url_jresponse returned null, oops");
            }
            if (j == null || j.data == null)
            {
                return retval;
            }
            retval = j.data.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
            return retval;
        }

        /// <summary>
        /// Maps the pressed button to an access level: Look Only is 1, Play Only is 2 and Creative
        /// is 3. Any other press, such as Close, returns without sending anything. The Setacl event
        /// carries the player that menu_access_cb stored in whom.
        /// </summary>
        public static void user_access_cb(UForm uform)
        {

            Loger.log("user_access_cb event");
            int iacl = 0;
            if (uform.istrue("set_look"))
            {
                iacl = 1;
            }
            else if (uform.istrue("set_build"))
            {
                iacl = 2;
            }
            else if (uform.istrue("set_creative"))
            {
                iacl = 3;
            }
            else
            {
                return;
            }
            Loger.log("Set the player to  {0} {1}", whom, iacl);
            View.client.send_eventbag(new EventBag(EventID.Setacl, whom, iacl));

        }

        /// <summary>
        /// Does nothing outside a world; inside one, Skip quest sends NextQuest to the server.
        /// </summary>
        public static void quest_cb(UForm uform)
        {
            if (!Reality.inworld)
            {
                return;
            }
            if (uform.istrue("next"))
            {
                View.client.send_eventbag(new EventBag(EventID.NextQuest));
            }
        }

        /// <summary>
        /// The story id picked in stories_cb, kept for story_cb. If no story button was pressed, it
        /// keeps its earlier value.
        /// </summary>
        static string story_chosen = "";
        /// <summary>
        /// Finds which story:&lt;sid&gt; button was pressed, then shows Guide, Restart and Remove
        /// for that story.
        /// </summary>
        public static void stories_cb(UForm uform)
        {
            if (!Reality.inworld)
            {
                return;
            }
            List<Detail> stories = Reality.world.details.get_list();
            if (stories == null)
            {
                return;
            }
            foreach (Detail d in stories)
            {
                if (uform.istrue("story:" + d.sid))
                {
                    story_chosen = d.sid;
                }
            }
            Loger.log("CHOSEN STORY IS {0}", story_chosen);

            uform = new UForm();
            uform.add("story_guide", "Guide", "true", InputType.Submit);
            uform.add("story_restart", "Restart", "true", InputType.Submit);
            uform.add("story_close", "Remove", "true", InputType.Submit);
            uform.set_cb(story_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Only Guide is acted on: it sends a Guide event for story_chosen.
        /// </summary>
        public static void story_cb(UForm uform)
        {
            if (uform.istrue("story_guide"))
            {
                Loger.log("They want to set guide mode for story {0}", story_chosen);
                View.client.send_eventbag(new EventBag(EventID.Guide, story_chosen)); 
            }
        }

        /// <summary>
        /// Edit form for the current cuboid, with its name shown as a label. It shares
        /// cuboidmenu_cb with cuboid_menu and cuboid_edit_menu.
        /// </summary>
        public static void cuboid_editmenu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("", "Editing", string.Format("{0}", Reality.current_cuboid.name), InputType.Label);
            uform.add("show_areas", "Show Areas", "true", InputType.Submit);
            uform.add("reset_picture", "Reset Picture", "true", InputType.Submit);

            uform.set_cb(cuboidmenu_cb);
            View.ui.doform(uform);
        }
        /// <summary>
        /// Top-level cuboid actions: copy, create new, load from disk, search and download, and
        /// share.
        /// </summary>
        public static void cuboid_menu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("copy_cuboid", "Copy Cuboid", "true", InputType.Submit);
            uform.add("new_cuboid", "New Cuboid", "true", InputType.Submit);
            uform.add("load", "Load Cuboid", "true", InputType.Submit);

            uform.add("download", "Download", "true", InputType.Submit);
            uform.add("share", "Share", "true", InputType.Submit);
            

            uform.set_cb(cuboidmenu_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Actions for one saved world. Every button carries the world's uid as its value, and
        /// join_menu_cb checks which field came back non-empty.
        /// </summary>
        public static void join_menu(string uid)
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("join", "Play", uid, InputType.Submit);
            uform.add("delete", "Delete", uid, InputType.Submit);
            uform.add("rename", "Rename", uid, InputType.Submit);
            uform.add("upload", "Upload", uid, InputType.Submit);
            uform.add("restore", "Restore", uid, InputType.Submit);

            uform.set_cb(join_menu_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Actions for a shared world whose uid has the form owner/slot; join_shared_menu_cb
        /// handles them.
        /// </summary>
        public static void join_shared_menu(string uid)
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("join", "Play", uid, InputType.Submit);
            uform.add("delete", "Delete", uid, InputType.Submit);
            uform.add("download", "Download", uid, InputType.Submit);

            uform.set_cb(join_shared_menu_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Tools for editing the current selection, all handled by cuboidmenu_cb.
        /// </summary>
        public static void cuboid_edit_menu()
        {
            uform = new UForm();
            uform.keep_ui = true;
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("copy_cuboid", "Copy Cuboid", "true", InputType.Submit);
            uform.add("fill_cuboid", "Fill Cuboid", "true", InputType.Submit);
            uform.add("replace_cuboid", "Replace Blocks", "true", InputType.Submit);
            uform.add("erase_cuboid", "Erase Cuboid", "true", InputType.Submit);
            uform.add("new_cuboid", "Save Cuboid", "true", InputType.Submit);
            uform.add("new_area", "Add Area", "true", InputType.Submit);

            uform.set_cb(cuboidmenu_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Shared callback for the three cuboid menus. The checks run in a fixed order and the
        /// first true field wins. Actions that hand control back to the world set keep_ui to false
        /// so the form closes. Share and Load differ only in the isshare flag set before the local
        /// cuboids are listed.
        /// </summary>
        public static void cuboidmenu_cb(UForm uform)
        {
            if (uform.istrue("share"))
            {
                isshare = true;
                cuboids_search("", 0);
                return;
            }
            if (uform.istrue("load"))
            {
                isshare = false;
                cuboids_search("",0);
                return;
            }

            if (uform.istrue("erase_cuboid"))
            {
                uform.keep_ui = false;
                Reality.cuboid_erase();
                return;
            }
            // Fill and Replace only set flags on Reality here; Replace sets both isfill and
            // isreplace.
            if (uform.istrue("fill_cuboid"))
            {
                Reality.isfill = true;
                uform.keep_ui = false;
                return;
            }
            if (uform.istrue("replace_cuboid"))
            {
                Reality.isfill = true;
                Reality.isreplace = true;
                uform.keep_ui = false;
                return;
            }
            // Copy and Save both need a selection first; without one, they show a message and
            // stop.
            if (uform.istrue("copy_cuboid"))
            {
                uform.keep_ui = false;
                if (Reality.current_selection == null)
                {
                    Reality.scroll_add("Select cuboid first");
                    return;
                }
                Reality.cuboid_copy();
                Reality.scroll_add("Now use paste block");
                return;
            }
            if (uform.istrue("new_cuboid"))
            {
                if (Reality.current_selection == null)
                {
                    Reality.scroll_add("Select cuboid first");
                    return;
                }
                simple_input("Cuboid Name? ", Reality.new_cuboid_cb);
                return;
            }


            if (uform.istrue("show_areas"))
            {
                Reality.cycle_start();
                uform.keep_ui = false;
                return;
            }

            if (uform.istrue("new_area"))
            {
                simple_input("Area Name? ", Reality.new_area_cb);
                return;
            }

            // Asks for a search term with the UI kept open; download_starting then runs the search
            // from page 0.
            if (uform.istrue("download"))
            {
                simple_input_keep("Search? ", download_starting);
            }

        }
        public static void download_starting(string x)
        {
            download_start(x, 0);
        }

        /// <summary>
        /// Queries the web search for one page of 12 cuboids, fetches each preview image into the
        /// cache and shows a table of those that have an image. An entry whose image cannot be
        /// cached is left out of the table. The PageInfo built here carries the page and search
        /// text so that download_cb can page.
        /// </summary>
        public static void download_start(string x, int page)
        {
            string url = string.Format(Reality.ROOTURL + "/cube/search.ashx?search={0}&page={1}&pagesize=12",
                WebHelpers.url_encode(x), page);
            string reason;
            PageInfo pinfo = new PageInfo(0);

            Loger.log("download_search: {0}", url);
            // A null result means a network failure or an empty reply. The reason is logged and no
            // table is shown.
            string ret = url_response(url, out reason);
            if (ret == null)
            {
                Loger.log("cuboid search failed {0}", reason);
                return;
            }
            CubeList search = CubeList.FromString(ret);

            Utable utable = new Utable();
            foreach (Shared.CubeEntry c in search.list)
            {
                string cpath = download_cache(c);
                if (cpath != null)
                {
                    utable.add(c.owner, c.name, c.desc, cpath);
                }
            }

            pinfo.page = page;
            pinfo.search = x;
            utable.set_callback(download_cb, pinfo);
            View.ui.dotable(utable);
        }

        /// <summary>
        /// Returns the local path of a cuboid's preview image, downloading it into
        /// cache/&lt;owner&gt;/&lt;name&gt;.png only if it is not already there. Owner and name
        /// come from the server, so the path is checked to stay inside the cache folder before
        /// anything is written. Any download error returns null.
        /// </summary>
        public static string download_cache(Shared.CubeEntry e)
        {
            System.Net.WebClient wc = new System.Net.WebClient();

            var szURL = string.Format("{0}/cube/cuboidimage.ashx?user={1}&file={2}", Reality.ROOTURL, e.owner, e.name);
            string testpath = Reality.path("cache/" + e.owner + "/" + e.name + ".png");

            if (!path_within(Reality.path("cache"), testpath))
            {
                Loger.log("Cuboid image path not inside cache folder {0}", testpath);
                return null;
            }

            // A cached image is reused as it is and is never refreshed.
            if (System.IO.File.Exists(testpath))
            {
                return testpath;
            }

            try
            {
                if (!System.IO.Directory.Exists(testpath.path_only()))
                {
                    System.IO.Directory.CreateDirectory(testpath.path_only());
                }
                wc.DownloadFile(szURL, testpath);
            }
            catch (Exception exx)
            {
                Loger.log("Download failed {0} {1}", szURL, exx.Message);
                return null;
            }
            return testpath;
        }

        /// <summary>
        /// Table callback for search results. Paging reruns the search, and only selected goes on
        /// to the download. The chosen name is split with path_only and name_only: the path part is
        /// sent as the user and the last part as the file. The preview is read from
        /// cache/&lt;name&gt;.png, which lines up with download_cache's layout when name is
        /// owner/name.
        /// </summary>
        public static void download_cb(object xpinfo, string action, string name)
        {
            PageInfo pinfo = (PageInfo)xpinfo;

            switch (action)
            {
                case "pageup":
                    pinfo.page--;
                    if (pinfo.page < 0) pinfo.page = 0;
                    download_start(pinfo.search, pinfo.page);
                    return;
                case "pagedown":
                    pinfo.page++;
                    download_start(pinfo.search, pinfo.page);
                    return;
                case "selected":
                    break;
                default:
                    return;

            }

            Loger.log("Download clicked on {0} - fetch it and add to our local cuboid folder",name);
            string srcimg = Reality.path("cache/" + name + ".png");
            // ok now fetch the png image
            string dest = name.name_only();
            string path = name.path_only();
            string localimg = Reality.path("cuboids/" + dest + ".png");
            string localblk = Reality.path("cuboids/" + dest + ".blk");
            // Picks a free local name. If tower.blk exists, it tries tower2, then tower3 and so
            // on, changing the .png name in step.
            int cnt=2;
            while (System.IO.File.Exists(localblk))
            {
                string tryname = String.Format("{0}{1}",dest,cnt);
                localimg = Reality.path("cuboids/" + tryname + ".png");
                localblk = Reality.path("cuboids/" + tryname + ".blk");
                cnt++;
            }
            // All three paths are built from a name supplied by the server, so each must stay
            // inside its folder before anything is copied or downloaded.
            if (!path_within(Reality.path("cache"), srcimg) ||
                !path_within(Reality.path("cuboids"), localimg) ||
                !path_within(Reality.path("cuboids"), localblk))
            {
                Loger.log("Cuboid download path not inside its folder {0}", name);
                return;
            }
            // The preview is copied first, overwriting any file of the same name, and then the
            // block file is downloaded. A failed download is only logged.
            System.IO.File.Copy(srcimg,localimg,true);
            
            System.Net.WebClient wc = new System.Net.WebClient();
            var szURL = string.Format("{0}/cube/cuboidfile.ashx?user={1}&file={2}", Reality.ROOTURL, path, dest);
            Loger.log("downloading block file {0}", szURL);
            try
            {
                if (!System.IO.Directory.Exists(localblk.path_only()))
                {
                    System.IO.Directory.CreateDirectory(localblk.path_only());
                }
                if (System.IO.File.Exists(localblk))
                {
                    System.IO.File.Delete(localblk);
                }
                wc.DownloadFile(szURL, localblk);
            }
            catch (Exception exx)
            {
                Loger.log("Download failed {0} {1}", szURL, exx.Message);
            }
            Loger.log("Cuboid successfully downloaded {0}", localblk);
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks, ignoring case, that target starts with
        /// basedir plus one separator. For example, with base /data/cache, the target
        /// /data/cache/../other resolves to /data/other and fails. /data/cachex/a also fails
        /// because of the added separator. Any exception during resolution counts as outside.
        /// </summary>
        private static bool path_within(string basedir, string target)
        {
            try
            {
                string full = System.IO.Path.GetFullPath(target);
                string root = System.IO.Path.GetFullPath(basedir).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // general input interface
        public static void simple_input(string prompt, Action<string> fn)
        {
            // Shows one text field and a Submit button, and set_cb2 passes the entered text
            // straight to fn. Unlike simple_input_keep, it leaves keep_ui unset and queues a
            // refresh.
            Loger.log("SIMPLE_INPUT {0}", prompt);
            uform = new UForm();
            uform.add("input", prompt, "", InputType.Text);
            uform.add("submit", "Submit", "", InputType.Submit);
            uform.set_cb2(fn);
            View.ui.doform(uform);
            Reality.que_refresh("simple_input");
        }

        /// <summary>
        /// The same prompt as simple_input, but with keep_ui set and no queued refresh.
        /// </summary>
        public static void simple_input_keep(string prompt, Action<string> fn)
        {
            uform = new UForm();
            uform.add("input", prompt, "", InputType.Text);
            uform.add("submit", "Submit", "", InputType.Submit);
            uform.set_cb2(fn);
            uform.keep_ui = true;
            View.ui.doform(uform);
        }

        // show a list of cuboids
        public static void cuboid_page(List<string> names, Action<object,string,string> cb, object pinfo)
        {
            // Puts each name in a table row and passes pinfo through set_callback. The callback
            // gets pinfo back as its first argument, along with the action and the row name.
            Utable utable = new Utable();
            foreach (string n in names)
            {
                utable.add(n);
            }
            utable.set_callback(cb,pinfo);
            View.ui.dotable(utable);
        }

        /// <summary>
        /// Shows the worlds of one friend. A pressed known-friend button takes priority over the
        /// typed name. friends_worlds returns an empty string on failure, and the list is only
        /// shown when it parses; its buttons carry owner/slot for join_shared_cb.
        /// </summary>
        private static void friend_worlds_cb(UForm u)
        {

            UForm uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            string frname = u.get_field("known_friend");
            if (frname.Length == 0)
            {
                frname = u.get_field("friend");
            }
            string json = friends_worlds(frname);
            WorldList wlist = WorldList.FromString(json);

            if (wlist != null)
            {
                foreach (WorldEntry w in wlist.list)
                {
                    uform.add("submit", w.name, w.owner + "/" + w.slot, InputType.Submit);
                }
            }
            uform.set_cb(join_shared_cb);
            View.ui.doform(uform);
        }


        /// <summary>
        /// Callback for both the shared worlds menu and the friend worlds list. Close returns to
        /// the start menu. The two add buttons open the invite form or a friend search, and Create
        /// Shared World opens the new world form. Any other press is a world button whose
        /// owner/slot value opens join_shared_menu.
        /// </summary>
        private static void join_shared_cb(UForm u)
        {
            if (u.isclose())
            {
                start_menu();
                return;
            }

            string uid = u.get_field("submit");

            if (u.get_field("add_friend") == "true")
            {
                invite_access();
                return;

            }
            if (u.get_field("add_friends") == "true")
            {
                // go and fetch the list of possible friends shall we
                List<string> friends = get_friends();
                // display all friends from the user account
                UForm friendsform = new UForm();
                friendsform.add("friend", "Friends username", "", InputType.Text);
                friendsform.add("submit", "Search", "true", InputType.Submit);
                friendsform.set_cb(friend_worlds_cb);

                // Each known friend becomes a button named known_friend with the name as its
                // value, which friend_worlds_cb prefers over the typed field.
                foreach (string friend in friends)
                {
                    friendsform.add("known_friend", friend, friend, InputType.Submit);
                }

                View.ui.doform(friendsform);
                return;

            }

            if (u.get_field("shared") == "true")
            {
                uform = new UForm();
                uform.add("name", "New World Name", "", InputType.Text);
                uform.add("seed", "Seed", "1", InputType.Text);
                uform.add("cheats", "Allow Creative", "false", InputType.Bool);
                uform.add("peaceful", "Peaceful", "false", InputType.Bool);
                uform.add("flat", "Flat", "false", InputType.Bool);
                uform.add("isprivate", "Private", "false", InputType.Bool);
                uform.add("guestmode", "GuestMode", "play", InputType.Text);
                uform.add("submit", "Create", "true", InputType.Submit);
                uform.set_cb(create_shared_cb);
                View.ui.doform(uform);
            }
            else
            {
                join_shared_menu(uid);
            }
        }

        /// <summary>
        /// Validates the form and creates a shared world on the server, then adds it to the local
        /// shared list with the returned slot and reopens shared_menu. The duplicate check uses the
        /// name as typed, while the empty check uses the trimmed name, so a name made only of
        /// spaces is rejected as empty.
        /// </summary>
        private static void create_shared_cb(UForm u)
        {
            if (u.isclose())
            {
                shared_menu();
                return;
            }
            string newname = u.get_field("name");

            WorldInfo wi = Reality.worlds.findname(newname);
            if (wi != null)
            {
                Reality.scroll_add("A world of that name already exists sorry");
                shared_menu();
                return;
            }
            newname = newname.Trim();
            if (newname.Length == 0)
            {
                Reality.scroll_add("World name must be specified");
                shared_menu();
                return;
            }

            WorldSettings wset = new WorldSettings();
            wset.name = newname;
            wset.ispeaceful = u.istrue("peaceful");
            wset.iscreative = u.istrue("cheats");
            wset.cancheat = u.istrue("cheats");
            wset.isflat = u.istrue("flat");
            wset.story = u.get_field("story");
            wset.seed = u.get_field("seed");
            // The isprivate entry is added only when the box is ticked; cloud_create_world treats
            // the mere presence of the key as private.
            if (u.istrue("isprivate"))
            {
                wset.misc.Add("isprivate", "true");
            }
            wset.misc.Add("guestmode", u.get_field("guestmode"));

            string reason, slot;

            if (!cloud_create_world(wset, out slot, out reason))
            {
                Loger.log("Could not create shared world {0}", reason);
                Reality.scroll_add("Create Failed");
                Reality.scroll_add_silent(reason);
                return;
            }

            // just go to join menu, it reloads the list
            Reality.wlist.list.Add(new WorldEntry(Reality.uinfo.user, newname, slot.atoi()));
            shared_menu();
        }

        private static string urlencode(string s)
        {
            return System.Web.HttpUtility.UrlEncode(s);

        }

        /// <summary>
        /// Sends the settings JSON and the name to the create endpoint and reads every reply line;
        /// the last line that parses wins. Any exception, or no parsed reply, returns false with
        /// the default reason text. On success, the server's info becomes the reason and its data
        /// becomes the slot.
        /// </summary>
        private static bool cloud_create_world(WorldSettings wset, out string slot, out string reason)
        {
            slot = "test";
            reason = "cloud creation failed";

            string guestmode;
            string isprivate;
            bool ispriv=false;
            // Private is true whenever the key exists, whatever its value.
            if(wset.misc.TryGetValue("isprivate",out isprivate))
            {
                ispriv = true;
            }
            guestmode="";
            wset.misc.TryGetValue("guestmode",out guestmode);
            string url = string.Format(Reality.ROOTURL + "/worlds/create.ashx?user={0}&token={1}&settings={2}&name={3}&isprivate={4}&guestmode={5}", Reality.uinfo.user, Reality.login_token, urlencode(wset.tojson()), urlencode(wset.name),ispriv,guestmode);

            System.Net.WebRequest webRequest = System.Net.WebRequest.Create(url);
            Sresponse sresponse = null;
            webRequest.Timeout = 15000;

            Loger.log("Sending URL: {0}", url);
            try
            {
                System.IO.Stream stream = webRequest.GetResponse().GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                string res = "";
                int lcnt = 0;
                while (res != null)
                {
                    lcnt++;
                    Loger.log("Response {0}", res);
                    res = sr.ReadLine();
                    if (res != null)
                    {
                        sresponse = Sresponse.FromString(res);
                    }
                }
            }
            catch
            {
                return false;
            }
            if(sresponse == null)
            {
                return false;
            }

            Loger.log("cloud_create_world finished {0} {1} slot={2}", sresponse.result, sresponse.info, sresponse.data);
            reason = sresponse.info;
            slot = sresponse.data;
            return sresponse.result;
        }

        /// <summary>
        /// Creates a local world. It rejects duplicate and empty names, registers the world in the
        /// list, builds WorldSettings from the form, records it as the last world, opens its server
        /// with these settings and connects through start_user.
        /// </summary>
        private static void create_cb(UForm u)
        {
            if (u.isclose())
            {
                start_menu();
                return;
            }
            string newname = u.get_field("name");

            WorldInfo wi = Reality.worlds.findname(newname);
            if (wi != null)
            {
                Reality.scroll_add("A world with that name already exists");
                start_menu();
                return;
            }
            newname = newname.Trim();
            if (newname.Length == 0)
            {
                Reality.scroll_add("World name required!");
                start_menu();
                return;
            }

            // The world is added to the list before the settings are built, so that both findname
            // below and start_user can find it.
            Reality.worlds.add(newname, "", "", true, false, newname,false);

            WorldSettings wset = new WorldSettings();

            wset.isflat = u.istrue("flat");
            wset.istutorial = u.istrue("tutorial");
            wset.ispeaceful = u.istrue("peaceful");
            wset.iscreative = u.istrue("cheats");
            wset.cancheat = u.istrue("cheats");
            wset.story = u.get_field("story");
            wset.seed = u.get_field("seed");
            wset.name = newname;
            wset.misc.Add("guestmode", u.get_field("guestmode"));

            // save the last one for the 'last' world
            wi = Reality.worlds.findname(newname);
            if (wi != null)
            {
                Reality.settings_set("lastworld", wi.worldname);
                Reality.settings_set("lastuid", wi.uid());
            }

            Loger.log("create_cb: creating world, wset is newname={0} wset.name={1} json={2}\n", newname, wset.name, wset.tojson());
            World.world_open_server(wset, wset.name, true);
            start_user(newname);



        }

        /// <summary>
        /// Adds a remote server entry named by the typed host:port text, refusing duplicates, then
        /// returns to the start menu.
        /// </summary>
        private static void add_cb(UForm u)
        {
            if (u.isclose())
            {
                start_menu();
                return;
            }
            string newname = u.get_field("host");

            WorldInfo wi = Reality.worlds.findname(newname);
            if (wi != null)
            {
                Reality.scroll_add("A world with that name already exists");
                start_menu();
                return;
            }

            Reality.worlds.add(newname, "", newname, false, false,"",false);


            start_menu();

        }

        /// <summary>
        /// Runs on its own thread, started by start_upload. It copies the world into the networld
        /// slot and zips it into uploading.zip. It then reads the settings from the copy's
        /// world.dat, uploads the zip with them, and deletes the copy and the zip. Progress goes to
        /// the scroll, and text stays visible while the upload runs.
        /// </summary>
        private static void do_upload(Object xwi)
        {
            WorldInfo wi = (WorldInfo)xwi;

            string src = World.pathslot(wi.worldname);
            string nslot = World.pathslot("networld");
            string zfile = Reality.path("uploading.zip");
            View.ui.set_text_always(true);
            Loger.log("Upload: Starting to upload world {0}", src);

            // Any networld copy or zip left over from an earlier run is removed first, so the copy
            // and the zip start fresh.
            if (System.IO.Directory.Exists(nslot))
            {
                System.IO.Directory.Delete(nslot, true);

            }
            Reality.scroll_add_silent("Copying world");
            Util.CopyDirectory(src, nslot);

            if (System.IO.File.Exists(zfile))
            {
                System.IO.File.Delete(zfile);
            }
            string reason;

            Loger.log("Upload: zipping folder {0}",nslot);
            Reality.scroll_add_silent("Zipping up world");
            if(!Util.zip_folder(zfile,src,"networld",out reason))
            {
                Loger.log("Upload: Zip failed {0} {1}", src, reason);
                return;

            }
            Loger.log("Upload: Uploading zip file {0}", zfile);

            string worldpath = System.IO.Path.Combine(nslot, "world.dat");
            string jsonstr = System.IO.File.ReadAllText(worldpath);
            WorldDisk wdisk = WorldDisk.fromjson(jsonstr);
            System.IO.FileInfo f = new System.IO.FileInfo(zfile);
            Reality.scroll_add_silent("Uploading world");
            if (!Cloud.upload_asuser(zfile, Reality.uinfo.user, Reality.login_token, wi.worldname, wdisk.wset.tojson(), out reason))
            {
                Reality.scroll_add_silent(reason);
            }
            else
            {
                Reality.scroll_add("Uploading completed");
            }
            Loger.log("Upload: completed {0}", f.Length);
            World.delete("networld");
            System.IO.File.Delete(zfile);
            Loger.log("Upload: do_upload completed");

            View.ui.set_text_always(false);
            start_menu();
        }

        /// <summary>
        /// Runs on its own thread, started by start_download. It downloads the zipped world named
        /// by the second part of the uid into a temp file and unzips it into the world root in
        /// place of any networld folder. world_rename then moves it to its own name. A failed get
        /// or unzip returns after a scroll message.
        /// </summary>
        private static void do_download(Object xuid)
        {
            string uid = (string)xuid;
            int downloaded = 0;
            string cloudslot, netslot;

            string root = World.pathslot("");
            string zfile = GetTempFilePathWithExtension(".zip");
            View.ui.set_text_always(true);

            Loger.log("do_download: starting {0}", xuid);

            Azure.split(uid, out cloudslot, out netslot);

            string url = string.Format(Reality.ROOTURL + "/user/cmd.ashx?user={0}&token={1}&cmd=get_world&slot={2}", Reality.uinfo.user, Reality.login_token, netslot);

            Loger.log("do_download url={0}", url);
            string reason;
            if (!WebHelpers.get_file(url, zfile, out downloaded, out reason))
            {
                Loger.log("do_download: Get file failed {0}", zfile, reason);
                Reality.scroll_add_silent(string.Format("Get failed {0}",reason));
                return;

            }

            // networld is cleared before unzipping, so world_rename only sees files from this
            // download.
            string networldpath = System.IO.Path.Combine(root, "networld");
            Loger.log("Download completed " + zfile);
            System.IO.FileInfo f = new System.IO.FileInfo(zfile);
            Reality.scroll_add_silent(String.Format("Downloaded {0} {1}", downloaded, f.Length));
            if (System.IO.Directory.Exists(networldpath))
            {
                System.IO.Directory.Delete(networldpath, true);
            }
            if (!Util.unzip_blocks(zfile, root, out reason))
            {
                Reality.scroll_add(string.Format("Unzip failed {0}",reason));
                return;

            }
            System.IO.File.Delete(zfile);
            Reality.scroll_add_silent("Unziped");
     
            world_rename(root);

            Reality.scroll_add_silent("Restart to see new world in list");

            Reality.scroll_add("Download Completed");
            View.ui.set_text_always(false);
            Loger.log("We have downloaded {0} to dest {1}", zfile, root);
            start_menu();
        }

        /// <summary>
        /// Reads the world name from networld/world.dat, falling back to lostname when it is empty,
        /// and moves networld to that name. An existing folder with that name is first moved aside
        /// with a _BACKUP_ and time suffix, so nothing is overwritten. The world is then added to
        /// the list.
        /// </summary>
        private static void world_rename(string dest)
        {
            Loger.log("world_Rename {0}", dest);

            string mynew = System.IO.Path.Combine(dest, "networld", "world.dat");
            string jsonstr = System.IO.File.ReadAllText(mynew);
            WorldDisk wdisk = WorldDisk.fromjson(jsonstr);
            string wname = wdisk.wset.name;
            if (wname == null || wname == "")
            {
                wname = "lostname";
            }


            string source = System.IO.Path.Combine(dest, "networld");
            string destination = System.IO.Path.Combine(dest, wname);

            Loger.log("Moving imported folder to {0}", destination);

            if (System.IO.Directory.Exists(destination))
            {
                System.IO.Directory.Move(destination,destination + "_BACKUP_" + clib.time());
            }
            System.IO.Directory.Move(source, destination);

            Reality.worlds.add(wname, "", "", true, false, wname,false);

        }

        /// <summary>
        /// Upload and download each run on a new thread so the blocking web and file work stays off
        /// the caller's thread. The thread object is not kept.
        /// </summary>
        private static void start_upload(WorldInfo wi)
        {
            ParameterizedThreadStart pthread = new ParameterizedThreadStart(do_upload);
            Thread t = new Thread(pthread);
            t.Start(wi);
        }

        private static void start_download(string uid)
        {
            ParameterizedThreadStart pthread = new ParameterizedThreadStart(do_download);
            Thread t = new Thread(pthread);
            t.Start(uid);
        }



        /// <summary>
        /// Download, Play and Delete each carry the owner/slot uid, and the first non-empty field
        /// decides the action. Play goes to start_shared and Delete asks for confirmation.
        /// </summary>
        private static void join_shared_menu_cb(UForm u)
        {
            if (u.isclose())
            {
                shared_menu();
                return;
            }

            if (u.get_field("download").Length > 0)
            {
                start_download(u.get_field("download"));
                return;
            }


            if (u.get_field("join").Length > 0)
            {
                // its a virtual world
                start_shared(u.get_field("join"));
                return;
            }
            if (u.get_field("delete").Length > 0)
            {
                confirm_shared_menu(u.get_field("delete"));
                return;
            }
        }

        /// <summary>
        /// Looks up the world by the uid in the rename field and renames it to the typed name; a
        /// failure shows the reason. When the world exists, the list is reloaded whether or not the
        /// rename worked.
        /// </summary>
        private static void rename_cb(UForm u)
        {
            if (u.isclose())
            {
                start_menu();
                return;
            }
            string reason;
            string rwhat = u.get_field("rename");
            WorldInfo wi = Reality.worlds.find(rwhat);

            Loger.log("rename_cb ({0}) ({1}) ({2})", rwhat, wi?.worldname, u.get_field("newname"));
            if (wi != null)
            {

                if (!World.rename(wi.worldname, u.get_field("newname"), out reason))
                {
                    Reality.scroll_add("Rename failed " + reason);
                }
                Reality.load_worlds();
            }
            start_menu();
        }

        /// <summary>
        /// Only the pressed restore button has a value, so the first non-empty field of restore0,
        /// restore1 and restore2 picks the backup. For example, pressing Restore 2 leaves restore0
        /// and restore1 empty, so rwhat comes from restore2 and the index is 2.
        /// </summary>
        private static void restore_cb(UForm u)
        {
            if (u.isclose())
            {
                start_menu();
                return;
            }
            int restoreindex = 0;
            string rwhat = u.get_field("restore0");
            if (rwhat.Length == 0)
            {
                rwhat = u.get_field("restore1");
                restoreindex = 1;
            }
            if (rwhat.Length == 0)
            {
                rwhat = u.get_field("restore2");
                restoreindex = 2;
            }


            WorldInfo wi = Reality.worlds.find(rwhat);
            World.auto_restore(wi, restoreindex);
            start_menu();
        }

        /// <summary>
        /// Deletes the confirmed world. A local world loses its files, a non-virtual remote entry
        /// is removed from the list, and a virtual entry is left as it is apart from the reload.
        /// </summary>
        private static void confirm_cb(UForm u)
        {
            if (u.isclose())
            {
                start_menu();
                return;
            }
            string rwhat = u.get_field("confirm");
            WorldInfo wi = Reality.worlds.find(rwhat);

            if (wi != null)
            {
                if (wi.islocal)
                {
                    World.delete(wi.worldname);
                }
                else if (!wi.isvirtual)
                {
                    Reality.worlds.del(wi);

                }
                Reality.load_worlds();
            }
            start_menu();
        }

        /// <summary>
        /// Deletes the confirmed shared world in the cloud by its owner/slot uid, then reopens the
        /// shared menu.
        /// </summary>
        private static void confirm_shared_cb(UForm u)
        {
            if (u.isclose())
            {
                shared_menu();
                return;
            }
            string rwhat = u.get_field("confirm");
            Reality.cloud_delete(rwhat);
            shared_menu();
        }

        /// <summary>
        /// Handles one world's action menu; the first non-empty field decides. For Play, an unknown
        /// uid returns to the start menu. A local world is remembered as the last world and backed
        /// up before its server opens, then start_user connects.
        /// </summary>
        private static void join_menu_cb(UForm u)
        {
            Loger.log("join_menu_cb");
            if (u.isclose())
            {
                start_menu();
                return;
            }
            if (u.get_field("join").Length > 0)
            {
                String worldname = u.get_field("join");

                WorldInfo wi = Reality.worlds.find(worldname);
                if (wi == null)
                {
                    start_menu();
                    return;
                }
                if (wi != null && wi.islocal)
                {
                    Reality.settings_set("lastworld", wi.worldname);
                    Reality.settings_set("lastuid", wi.uid());
                }

                // The backup runs before the server opens the world, so it holds the state from
                // before this session.
                if (wi.islocal)
                {
                    World.auto_backup(wi);

                    Loger.log("join: local world so creating at server end firstt...");
	                World.world_open_server(wi.worldname,wi.slot,true,"","",0);
                }
                start_user(wi.worldname);
                return;
            }
            if (u.get_field("upload").Length > 0)
            {
                String worldname = u.get_field("upload");
                WorldInfo wi = Reality.worlds.find(worldname);
                start_upload(wi);
                return;
            }
            if (u.get_field("rename").Length > 0)
            {
                String worldname = u.get_field("rename");
                rename_menu(worldname);
                return;
            }
            if (u.get_field("delete").Length > 0)
            {
                String worldname = u.get_field("delete");
                confirm_menu(worldname);
                return;
            }
            if (u.get_field("backup").Length > 0)
            {
                return;
            }
            if (u.get_field("restore").Length > 0)
            {
                String worldname = u.get_field("restore");
                restore_menu(worldname);
                return;
            }

        }

        private static void confirm_menu(string thing)
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("confirm", "Confirm", thing, InputType.Submit);
            uform.set_cb(confirm_cb);
            View.ui.doform(uform);
        }

        private static void rename_menu(string thing)
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("newname", "NewName", "", InputType.Text);
            uform.add("rename", "Confirm", thing, InputType.Submit);
            uform.set_cb(rename_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Offers a button only for backup folders that exist, in the order 1, 2 and then the
        /// original at index 0. thing is the world uid passed on from join_menu_cb.
        /// </summary>
        private static void restore_menu(string thing)
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            string path;

            // check for existance of backup directories
            WorldInfo w = Reality.worlds.find(thing);
            path = World.backupslot(String.Format("{0}.{1}", w.worldname, 1));
            if (System.IO.Directory.Exists(path))
            {
                uform.add("restore1", "Restore 1", thing, InputType.Submit);
            }
            path = World.backupslot(String.Format("{0}.{1}", w.worldname, 2));
            if (System.IO.Directory.Exists(path))
            {
                uform.add("restore2", "Restore 2", thing, InputType.Submit);
            }
            path = World.backupslot(String.Format("{0}.{1}", w.worldname, 0));
            if (System.IO.Directory.Exists(path))
            {
                uform.add("restore0", "Restore Original", thing, InputType.Submit);
            }

            uform.set_cb(restore_cb);
            View.ui.doform(uform);
        }

        private static void confirm_shared_menu(string thing)
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("confirm", "Confirm", thing, InputType.Submit);
            uform.set_cb(confirm_shared_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Shared worlds menu: three action buttons, then one button per known shared world with
        /// owner/slot as its value. Every press goes to join_shared_cb.
        /// </summary>
        private static void shared_menu()
        {
            uform = new UForm();
            uform.add("close", "[Close]", "true", InputType.Submit);
            uform.add("shared", "Create Shared World", "true", InputType.Submit);
            uform.add("add_friends", "Add Friends World", "true", InputType.Submit);
            uform.add("add_friend", "Add Friend", "true", InputType.Submit);

            foreach (WorldEntry w in Reality.wlist.list)
            {
                uform.add("submit", w.name, w.owner + "/" + w.slot, InputType.Submit);

            }
            uform.set_cb(join_shared_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Start menu callback. It clears in_start_menu first, then checks, in order, Close (which
        /// exits), feedback, shared worlds, create, add server and cloud lobby. Any other press is
        /// a world button whose uid opens join_menu.
        /// </summary>
        private static void join_cb(UForm u)
        {

            Loger.log("join_cb feedback is {0} ", u.get_field("feedback"));
            Reality.in_start_menu = false;
            if (u.isclose())
            {
                View.start_exit();
                return;
            }

            if (u.get_field("feedback") == "true")
            {
                Process.Start("xdg-open", "http://buildgame.example/user/feedback.aspx?user=" + Reality.uinfo.user);
                start_menu();
                return;
            }

            if (u.get_field("joinshared") == "true")
            {
                shared_menu();
                return;

            }

            if (u.get_field("create") == "true")
            {
                string quest = "true";

                // if thers more than 3 worlds in our list, turn off quest mode by default
                Random r = new Random();

                uform = new UForm();
                uform.add("close", "[Close]", "true", InputType.Submit);

                uform.add("name", "New World Name", "", InputType.Text);
                // The seed starts as a random number below 100000000, shown as text so the player
                // can edit it.
                uform.add("seed", "Seed", r.Next(100000000).ToString(), InputType.Text);

                List<WorldInfo> l = new List<WorldInfo>(Reality.worlds.list);

                // Quest mode starts on when the list has 3 or fewer worlds and off when it has
                // more; with 4 worlds, for example, it starts off.
                if (l.Count() > 3)
                {
                    quest = "false";
                }

                uform.add("tutorial", "Quest Mode", quest, InputType.Bool);
                uform.add("cheats", "Allow Creative", "false", InputType.Bool);
                uform.add("peaceful", "Peaceful", "false", InputType.Bool);
                uform.add("flat", "Flat", "false", InputType.Bool);
                uform.add("guestmode", "GuestMode", "play", InputType.Text);
                uform.add("submit", "Create", "true", InputType.Submit);
                uform.set_cb(create_cb);
                uform.set_selected(1);
                View.ui.doform(uform);
                return;
            }
            if (u.get_field("add") == "true")
            {
                uform = new UForm();
                uform.add("close", "[Close]", "true", InputType.Submit);
                uform.add("host", "IP Address:port", "",InputType.Text);
                uform.add("submit", "Add", "true", InputType.Submit);
                uform.set_cb(add_cb);
                View.ui.doform(uform);
                return;
            }
            // The cloud lobby connects to a hub chosen by Reality, asking for world *, and does
            // not return to a menu.
            if (u.get_field("cloud") == "true")
            {
                string chosenhub = Reality.choose_hub();
                Reality.connect_host_world(chosenhub, "*");
                return;
            }
            String wantedworld = u.get_field("submit");

            join_menu(wantedworld);

        }

        /// <summary>
        /// Returns the first line of the reply, or null with a reason: the exception message on
        /// failure, or Nothing came back when the body has no lines. Nothing past the first line is
        /// read.
        /// </summary>
        public static string url_response(string sURL, out string reason)
        {
            System.Net.WebRequest webRequest = System.Net.WebRequest.Create(sURL);
            webRequest.Timeout = 15000;
            reason = "all good";

            Loger.log("Sending URL: {0}", sURL);
            try
            {
                System.IO.Stream stream = webRequest.GetResponse().GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                string res = "";
                int lcnt = 0;
                while (res != null)
                {
                    lcnt++;
                    Loger.log("url_response {0}", res);
                    res = sr.ReadLine();
                    if (res != null)
                    {
                        return res;
                    }
                }
            }
            catch(Exception ex)
            {
                Loger.log("url_response: get failed {0}", ex.Message);
                reason = ex.Message;
                return null;
            }
            reason = "Nothing came back";
            return null;
        }

        /// <summary>
        /// Like url_response, but parses the first line into a Jresponse. A network error or an
        /// empty body returns a failed Jresponse with the reason in its info, so callers need not
        /// catch. A line that fails to parse returns null.
        /// </summary>
        public static Jresponse url_jresponse(string sURL)
        {
            System.Net.WebRequest webRequest = System.Net.WebRequest.Create(sURL);
            webRequest.Timeout = 15000;

            Loger.log("Sending URL: {0}", sURL);
            Jresponse retval=null;
            try
            {
                System.IO.Stream stream = webRequest.GetResponse().GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                string res = "";
                int lcnt = 0;
                while (res != null)
                {
                    lcnt++;
                    res = sr.ReadLine();
                    if (res != null)
                    {
                        Loger.log("url_response {0}", res);
                        retval = Jresponse.FromString(res);
                        if (retval != null)
                        {
                            Loger.log("jresponse: got something I hope {0}", retval);
                        }
                        else
                        {
                            Loger.log("jresponse: got null...");
                        }
                        return retval;
                    }
                }
            }
            catch(Exception ex)
            {
                Loger.log("url_response: get failed {0}", ex.Message);
                return new Jresponse(false,"netfailed " + ex.Message,"","","",0);
            }
            return new Jresponse(false,"invalid response - nothing valid came back","","","",0);
        }

        /// <summary>
        /// Follows the same pattern as url_jresponse, but for Sresponse; the parse result is
        /// returned without a null check.
        /// </summary>
        public static Sresponse url_sresponse(string sURL)
        {
            System.Net.WebRequest webRequest = System.Net.WebRequest.Create(sURL);
            webRequest.Timeout = 15000;

            Loger.log("Sending URL: {0}", sURL);
            Sresponse retval=null;
            try
            {
                System.IO.Stream stream = webRequest.GetResponse().GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                string res = "";
                int lcnt = 0;
                while (res != null)
                {
                    lcnt++;
                    Loger.log("url_response {0}", res);
                    res = sr.ReadLine();
                    if (res != null)
                    {
                        retval = Sresponse.FromString(res);
                        return retval;
                    }
                }
            }
            catch(Exception ex)
            {
                Loger.log("url_response: get failed {0}", ex.Message);
                return new Sresponse(false,"netfailed " + ex.Message,"","");
            }
            return new Sresponse(false,"invalid response - nothing valid came back","","");
        }

        /// <summary>
        /// Connects through Reality.connect_host_world with user/slot as the host and * as the
        /// world. It reports success without waiting for the connection.
        /// </summary>
        public static bool connect_virtual_world(WorldInfo wi, out string reason)
        {
            return connect_virtual_world(wi.user, wi.slot, out reason);
        }

        public static bool connect_virtual_world(string user, string slot, out string reason)
        {
            Loger.log("connect_virtual_world {0} {1}", user, slot);
            Reality.connect_host_world(user + "/" + slot, "*");

            reason = "all good";
            return true;
        }

        public static void start_user(string wantedworld)
        {
            WorldInfo wi = Reality.worlds.findname(wantedworld);
            string ipaddress = wi.ipaddress;
            if (ipaddress == "" || wi.islocal == true)
            {
                ipaddress = "127.0.0.1";
            }
            if (!wi.islocal)
            {
                wantedworld = "*";
            }

            Loger.log("start_user, chosen world info ip={0} lcl={1} name={2} isvirtual={3} islan={4}", wi.ipaddress, wi.islocal, wi.worldname, wi.isvirtual, wi.islan);
            if (wi.isvirtual)
            {
                Loger.log("Connecting to virtual world");
                string reason;
                if (!connect_virtual_world(wi, out reason))
                {
                    Loger.log("Connect to virtual world failed {0}", reason);
                    Reality.scroll_add_silent(reason);
                }
                return;
            }
            if (!wi.islan)
            {
                Reality.islocal = true;
                Reality.start_local_server();
            }

            Reality.connect_host_world(ipaddress,wantedworld);

        }

        /// <summary>
        /// ownerslot must have the form owner/slot, as built by shared_menu and friend_worlds_cb;
        /// its two parts become the user and the slot.
        /// </summary>
        public static void start_shared(string ownerslot)
        {
            Loger.log("User has asked to connect to virtual world {0}", ownerslot);

            Reality.scroll_add_silent("Assigning server for virtual world");

            string reason;
            string[] bits = ownerslot.Split("/".ToCharArray());
            if (!connect_virtual_world(bits[0],bits[1], out reason))
            {
                Loger.log("Connect to virtual world failed {0}", reason);
                Reality.scroll_add_silent(reason);
            }

        }

        /// <summary>
        /// Rating form for the world held in Reality.visited, with a Remember toggle and a rating
        /// from 1 to 5.
        /// </summary>
        public static void vote_menu()
        {
            uform = new UForm();
            uform.add("xxx", "Vote and save world", "true", InputType.Label);
            uform.add("save", "Remember", "true", InputType.Bool);
            uform.add("rate", "Rate 1-5", "", InputType.Text);
            uform.add("close", "[Done]", "true", InputType.Submit);
            uform.set_cb(vote_menu_cb);
            View.ui.doform(uform);
        }

        /// <summary>
        /// Takes the visited host and clears Reality.visited. Remember adds the host to the saved
        /// list, and a non-empty rating is sent as a number; then the start menu opens.
        /// </summary>
        private static void vote_menu_cb(UForm uform)
        {
            HostEntry h = Reality.visited;
            Reality.visited = null;
            if (uform.get_true("save"))
            {
                // save into list as a physical one though
                Reality.worlds.add(h.name, h.user, "", false, true, string.Format("{0}", h.slot), false);
            }
            string rate = uform.get_field("rate");
            if (rate.Length > 0)
            {
                Reality.send_rating(h.user, h.slot, rate.atoi());
            }
            start_menu();
        }

        /// <summary>
        /// Builds the main menu: a Resume entry when a last world is stored, the fixed actions, LAN
        /// worlds first, then the other worlds with N: marking virtual ones, and feedback last.
        /// Every world button uses the field submit with the world uid as its value, which join_cb
        /// passes to join_menu. The loops run over a copy of the world list.
        /// </summary>
        public static void start_menu()
        {
            uform = new UForm();
            if (Reality.settings_get("lastworld") != null)
            {
                uform.add("submit", "Resume " + Reality.settings_get("lastworld"), Reality.settings_get("lastuid"), InputType.Submit);
            }
            uform.add("create", "Create Local World", "true", InputType.Submit);
            uform.add("joinshared", "Shared Worlds", "true", InputType.Submit);
            uform.add("add", "Add Server", "true", InputType.Submit);
            uform.add("cloud", "Join Cloud Lobby", "true", InputType.Submit);


            List<WorldInfo> copylist = new List<WorldInfo>(Reality.worlds.list);
            lock (copylist)
            {
                foreach (WorldInfo wi in copylist)
                {
                    if (wi.islan == true)
                    {
                        uform.add("submit", "Lan:" + wi.worldname, wi.uid(), InputType.Submit);
                    }
                }
                foreach (WorldInfo wi in copylist)
                {
                    if (wi.islan == false)
                    {
                        if (wi.isvirtual)
                        {
                            uform.add("submit", "N:" + wi.worldname, wi.uid(), InputType.Submit);
                        }
                        else
                        {
                            uform.add("submit", wi.worldname, wi.uid(), InputType.Submit);
                        }
                    }
                }
            }
            uform.add("feedback", "(Give Feedback)", "true", InputType.Submit);


            uform.set_cb(join_cb);

            View.ui.doform(uform);
            // in_start_menu is set only after the form is shown; join_cb clears it on any press.
            Reality.in_start_menu = true;
        }

        /// <summary>
        /// Saves the one-line command text into the block and uploads it.
        /// </summary>
        public static void block_text_cb(UForm uform)
        {
            Extra ex = (Extra)uform.obj;
            ex.sign_set_text(uform.get_field("line1"));
            Reality.world.upload_block(ex);
        }
        /// <summary>
        /// Joins the four line fields with a newline after each and uploads the block. For example,
        /// Hi and There followed by two empty lines become Hi\nThere\n\n\n.
        /// </summary>
        public static void block_sign_cb(UForm uform)
        {
            Extra ex = (Extra)uform.obj;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                sb.Append(uform.get_field(string.Format("line{0}", i)));
                sb.Append("\n");
            }
            ex.sign_set_text(sb.ToString());
            Reality.world.upload_block(ex);
        }
        /// <summary>
        /// Fetches the current block from the world, at base plus local x and z, before changing
        /// it. The saved text therefore goes onto the live block rather than the copy the form was
        /// opened with.
        /// </summary>
        public static void block_wifi_cb(UForm uform)
        {
            Extra ex = (Extra)uform.obj;
            Loger.log("BLOCK_WIFI_CB, {0}", ex.json);
            ex = Reality.world.chunks.get_eblock(ex.x + ex.basex, (int)ex.y, ex.z + ex.basez);
            Loger.log("BLOCK_WIFI_CB, (fetched back from world) {0} {1}", ex.bid, ex.json);
            string wifival = uform.get_field("wifi");
            Loger.log("wifi callback, set to {0}", wifival);
            ex.sign_set_text(wifival);
            Reality.world.upload_block(ex);
        }

        public static void block_text(Extra ex)
        {
            uform = new UForm();
            uform.obj = ex;
            uform.add("line1", "Command", ex.sign_get_text(), InputType.Text);
            uform.add("save", "Save", "true", InputType.Submit);
            uform.set_cb(block_text_cb);
            View.ui.doform(uform);
        }
        /// <summary>
        /// Shows the block's wifi value. An empty value gets a default built from the current date
        /// and time, with the minute taken modulo 20; day 45 at minute 37, for example, gives
        /// unique.45.17.
        /// </summary>
        public static void block_wifi(Extra ex)
        {
            Loger.log("BLOCK_WIFI, {0}", ex.json);
            uform = new UForm();
            uform.obj = ex;
            string wifival = ex.sign_get_text();
            if (wifival == "")
            {
                wifival = string.Format("unique.{0}.{1}", System.DateTime.Now.DayOfYear, System.DateTime.Now.Minute % 20);
            }
            uform.add("wifi", "Wifi", wifival, InputType.Text);
            uform.add("save", "Save", "true", InputType.Submit);
            uform.set_cb(block_wifi_cb);
            View.ui.doform(uform);
            Loger.log("Created block_wifi menu, waiting for input");
        }

        /// <summary>
        /// Run, Stop, Edit and Close buttons for a script block; block_script_cb handles them.
        /// </summary>
        public static void block_script(Extra ex)
        {
            uform = new UForm();
            uform.obj = ex;
            uform.add("run", "Run", "true", InputType.Submit);
            uform.add("stop", "Stop", "true", InputType.Submit);
            uform.add("edit", "Edit", "true", InputType.Submit);
            uform.add("close", "Close", "true", InputType.Submit);
            uform.set_cb(block_script_cb);
            View.ui.doform(uform);
            
        }

        /// <summary>
        /// Builds a unique path in the system temp folder from a new GUID and the extension,
        /// without creating the file.
        /// </summary>
        public static string GetTempFilePathWithExtension(string extension)
        {
            var path = System.IO.Path.GetTempPath();
            var fileName = Guid.NewGuid().ToString() + extension;
            return System.IO.Path.Combine(path, fileName);
        }


        /// <summary>
        /// Sends the block's world position (base plus local x and z) and its block id, so the
        /// server can run or stop the block's script.
        /// </summary>
        private static void run_script(Extra ex)
        {
            Loger.log("running script from block");
            Vector3i origin = new Vector3i(ex.basex + ex.x, (int)ex.y, ex.z + ex.basez);
            View.client.send_eventbag(new EventBag(EventID.ScriptRun, origin, ex.bid));
        }
        private static void stop_script(Extra ex)
        {
            Loger.log("running script from block");
            Vector3i origin = new Vector3i(ex.basex + ex.x, (int)ex.y, ex.z + ex.basez);
            View.client.send_eventbag(new EventBag(EventID.ScriptStop, origin, ex.bid));
        }

        /// <summary>
        /// Fetches the latest block, then acts on the pressed button. Edit writes the script text
        /// to a temp file, opens it in an external editor and records the process, file and block
        /// under the lock for menu_idle. Every branch ends by uploading the block, Close included.
        /// </summary>
        public static void block_script_cb(UForm uform)
        {
            Extra ex = (Extra)uform.obj;
            // fetch back latest version
            ex = Reality.world.chunks.get_eblock(ex.x + ex.basex, (int)ex.y, ex.z + ex.basez);

            if (uform.istrue("run"))
            {
                run_script(ex);
            }
            else if (uform.istrue("stop"))
            {
                stop_script(ex);
            }
            else if (uform.istrue("edit"))
            {
                string pet = GetTempFilePathWithExtension(".txt");
                string txt = ex.sign_get_text();
                System.IO.File.WriteAllText(pet, txt);
                lock (notepad_lock)
                {
                    notepad = Process.Start("notepad.exe",pet);
                    notepad_ex = ex;
                    notepad_file = pet;
                }
            }
            else if (uform.istrue("close"))
            {
            }


            Reality.world.upload_block(ex);
        }
        // called when we have nothing else to render or do etc ...
        public static void menu_idle()
        {
            // Once the editor process has exited, the file is read back into the refetched block,
            // which is then uploaded. notepad is cleared first, so this runs once per edit.
            lock (notepad_lock)
            {
                if (notepad != null && notepad.HasExited)
                {
                    notepad = null;
                    Extra ex = notepad_ex;
                    ex = Reality.world.chunks.get_eblock(ex.x + ex.basex, (int)ex.y, ex.z + ex.basez);
                    ex.sign_set_text(System.IO.File.ReadAllText(notepad_file));
                    Reality.world.upload_block(ex);
                    Reality.scroll_add("Script Saved");
                    notepad = null;

                }

            }
        }
        public static void block_sign(Extra ex)
        {
            uform = new UForm();
            uform.obj = ex;

            string[] lines = ex.sign_get_text().Split("\n".ToCharArray());
            for (int i = 0; i < 4; i++)
            {
                string textline = "";
                if(lines.Count() > i)
                {
                    textline = lines[i];
                }
                uform.add(string.Format("line{0}", i), string.Format("Line {0}", i + 1), textline, InputType.Text);
            }
            uform.add("save", "Save", "true", InputType.Submit);
            uform.set_cb(block_sign_cb);
            View.ui.doform(uform);

        }

        /// <summary>
        /// Close exits the program. Otherwise the username, with trailing whitespace trimmed, and
        /// the password are saved, and login_main runs on a new thread stored in Reality.uthread.
        /// </summary>
        public static void login_cb(UForm uform)
        {
            if (uform.isclose())
            {
                View.start_exit();
                View.do_exit();
                return;
            }

            Loger.log("login form completed =============== {0}", uform.get_field("user"));
            Reality.uinfo = new UserInfo(uform.get_field("user").trim_trailing(" \t\r\n"));
            Reality.uinfo.pass = uform.get_field("pass");
            Reality.uinfo.save();

            // have a thread to do login
            Loger.log("login starting login thread");
            Reality.uthread = new Thread(login_main);
            Reality.uthread.Start();
        }

        /// <summary>
        /// Checks the credentials with the server, reading every reply line; the last line that
        /// parses wins. With no reply, it reports failure and goes on through login_done. A refused
        /// login opens the registration page and shows the login form again with the server's
        /// message. On success it stores the trial status, hubs, worlds and token, then calls
        /// login_done.
        /// </summary>
        public static void login_main()
        {


            try
            {

                Loger.log("Login_thread is running now yay");
                // The URL written to the log leaves out the password.
                string url = string.Format(Reality.ROOTURL + "/user/check.ashx?user={0}&pass={1}", Reality.uinfo.user, urlencode(Reality.uinfo.pass));

                System.Net.WebRequest webRequest = System.Net.WebRequest.Create(url);
                webRequest.Timeout = 15000;
                System.IO.Stream stream;
                Jresponse j = null;

                Loger.log("Sending URL: {0}", Reality.ROOTURL + "/user/check.ashx?user=" + Reality.uinfo.user);
                Reality.scroll_add_silent("Logging in...");
                try
                {
                    stream = webRequest.GetResponse().GetResponseStream();
                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                    string res = "";
                    int lcnt = 0;
                    while (res != null)
                    {
                        lcnt++;
                        res = sr.ReadLine();
                        if (res != null)
                        {
                            Loger.log("LOGIN: {0}:{1}", lcnt, res);
                            j = Jresponse.FromString(res);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Loger.log("Web Fetch failed {0}", ex.Message);
                }
                if (j == null)
                {
                    Loger.log("j is null, login failed");
                    Reality.scroll_add_silent("Login failed, oops");
                    login_done();
                    return;
                }

                if (j.result == false)
                {
                    Reality.scroll_add_silent(j.info);
                    Reality.scroll_add_silent("Register on buildgame.example");
                    Process.Start("xdg-open", "http://buildgame.example/user/register.aspx");
                    login_form(j.info);
                    return;
                }

                if (j.plan == "Trial")
                {
                    Loger.log("Trial Mode");
                    Reality.scroll_add_silent("+OK Trial Mode");
                    Reality.istrial = true;
                }
                else
                {
                    Reality.scroll_add_silent("+OK ");
                }

                Loger.log("Got list of hubs from login {0}", j.hubs);

                Reality.set_hubs(j.hubs);
                Reality.set_worlds(j.data);
                Reality.login_token = j.token;

                login_done();
            }
            catch (Exception ex)
            {
                // Unexpected errors are passed to Util.crash and then rethrown on this thread.
                Util.crash(ex, "login_main");
                throw ex;
            }
        }

        // -host H: the window plays on that server once the login ends
        static void login_done()
        {
            if (View.get_host() != "")
                Reality.connect_host_world(View.get_host(), "*");
            else
                start_menu();
        }

        /// <summary>
        /// Fetches a friend's world list as the data string of the reply; the last line that parses
        /// wins. With no reply it returns to the start menu, and on a refusal it shows the login
        /// form with the message; both cases return an empty string.
        /// </summary>
        public static string friends_worlds(string friendname)
        {
            try
            {
                string url = string.Format(Reality.ROOTURL + "/user/cmd.ashx?user={0}&token={1}&cmd=friends_worlds&friend={2}", Reality.uinfo.user, Reality.login_token, friendname);

                System.Net.WebRequest webRequest = System.Net.WebRequest.Create(url);
                webRequest.Timeout = 15000;
                System.IO.Stream stream;
                Jresponse j = null;

                Loger.log("Sending URL: {0}", url);
                Reality.scroll_add_silent("Searching for worlds...");
                try
                {
                    stream = webRequest.GetResponse().GetResponseStream();
                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                    string res = "";
                    int lcnt = 0;
                    while (res != null)
                    {
                        lcnt++;
                        res = sr.ReadLine();
                        if (res != null)
                        {
                            Loger.log("worlds: {0}:{1}", lcnt, res);
                            j = Jresponse.FromString(res);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Loger.log("Web Fetch failed {0}", ex.Message);
                }
                if (j == null)
                {
                    Reality.scroll_add_silent("worlds search failed");
                    start_menu();
                    return "";
                }

                if (j.result == false)
                {
                    Reality.scroll_add_silent(j.info);
                    login_form(j.info);
                    return "";
                }


                Reality.scroll_add_silent("+OK");

                return j.data;
            }
            catch (Exception ex)
            {
                Util.crash(ex, "friends_worlds");
                throw ex;
            }
        }

        public static void erase_visual_world()
        {
            Loger.log("ERase visual world from list, and stop reder'er from doing it... - or just create a new empty one...");

        }
    }
}
