/*
 * Holds the data types for story scripts. Tokens splits one script line into a command, a first
 * parameter and key/value pairs. Fn keeps a named list of those token lines under a name prefix.
 * Character and AnEvent carry fields for a scripted character and for an event tied to an area.
 * Detail records a story id, whether it is loaded and its title. Statement is a lazily filled
 * table that maps lowercase command words to Scode values, each with a help text.
 */
using JalranoLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace balls.server
{
    /// <summary>
    /// Summary of one story. A Story gives a loaded entry; a bare id gives an unloaded one.
    /// </summary>
    public class Detail
    {
        public string sid; // e.g. f7aaq9d0
        public string title; // heathrow
        public bool isloaded; // is this a loadable story ?
        public Detail()
        {
        }
        /// <summary>
        /// Copies the id and title from the Story and marks the entry loaded.
        /// </summary>
        public Detail(Story s)
        {
            this.sid = s.sid;
            this.title = s.title;
            this.isloaded = true;
        }
        /// <summary>
        /// Without a Story, the id doubles as the title and the entry is marked not loaded.
        /// </summary>
        public Detail(string sid)
        {
            this.sid = sid;
            this.title = sid;
            this.isloaded = false;
        }

    }

    /// <summary>
    /// One tokenized script line. cmd and p1 keep their defaults "none" and "" when the line has
    /// fewer tokens. scode starts as None and is not set by tokenize.
    /// </summary>
    public class Tokens
    {
        public Scode scode = Scode.None;
        public string cmd = "none"; // e.g. my_command
        public string p1 = ""; // e.g. some generic parameter
        public Dictionary<string, string> param;

        /// <summary>
        /// Calls next_token repeatedly on the shrinking remainder and counts only non-empty tokens.
        /// For the tokens my_command, make it so, next, =, bye: cmd is "my_command", p1 is "make it
        /// so", param gets "make it so" to "next", the "=" is skipped, and "bye" is left without a
        /// value and dropped.
        /// </summary>
        public static Tokens tokenize(string input)
        { //tokenize( "my_command \"make it so\" next =bye ")
            int i = 0;
            string k = null;
            Tokens toks = new Tokens();
            // Trailing whitespace and line endings are removed first, so a line ending in spaces
            // yields no empty trailing token.
            input = input.TrimEnd("\r\n \t".ToCharArray());
            Loger.log("story: Input: {0}", input);
            while (input.Length > 0)
            {
                string rest;
                string s = next_token(input, out rest);
                input = rest;
                if (s.Length > 0)
                {
                    i++;
                    // The second token is stored as p1 and then also falls through to the
                    // key/value pairing below, where it becomes the first key.
                    if (i == 2)
                        toks.p1 = s;    // captures just 1 generic parameter
                    if (i == 1)
                        toks.cmd = s;
                    else
                    {
                        // The "=" check comes after i is incremented. An "=" in second place still
                        // becomes p1, and any "=" only separates a key from its value.
                        if (s == "=")
                            continue;
                        if (k == null)
                            k = s;
                        else
                        {
                            // Dictionary.Add throws ArgumentException if the same key appears
                            // twice on one line. A key with no following value is never added.
                            toks.param.Add(k, s);
                            k = null;
                        }
                    }
                }
            }
            return toks;
        }

        public Tokens()
        {

            cmd = "none";
            p1 = "";
            param = new Dictionary<string, string>();
        }
        /// <summary>
        /// Returns "" both for a missing key and for a key whose value is empty, so callers cannot
        /// tell the two apart.
        /// </summary>
        public string getparam(string var)
        {
            string a = "";
            if (param.TryGetValue(var, out a))
                return a;
            return "";
        }

        public void show()
        {
            Loger.log("story: cmd={0} p1={1} ", cmd, p1);
            foreach (KeyValuePair<string, string> pair in param)
            {
                Loger.log("  Param ({0})=({1})", pair.Key, pair.Value);
            }
        }
        /// <summary>
        /// Builds the same text that show logs, as a single string.
        /// </summary>
        public string summary()
        {
            string a = String.Format("cmd={0} p1={1} ", cmd, p1);
            foreach (KeyValuePair<string, string> pair in param)
            {
                a += String.Format(" ({0})=({1})", pair.Key, pair.Value);
            }
            return a;
        }

        /// <summary>
        /// Returns one token and sets rest to the unread remainder. Quotes group words together,
        /// and "=" is always a token of its own. When only whitespace is left, both the token and
        /// rest are empty, which ends the loop in tokenize.
        /// </summary>
        public static string next_token(string input, out string rest)
        {
            // Looks for double quoting
            int positionAfterSpaces = 0;
            int endOfToken = 0;

            positionAfterSpaces = input.spacecount();
            if (positionAfterSpaces >= input.Length)
            {
                rest = "";
                return "";
            }

            // Quoted token: the text between the quotes is returned without them, and rest starts
            // just after the closing quote.
            if (input[positionAfterSpaces] == '"')
            {
                endOfToken = input.IndexOf('"', positionAfterSpaces + 1);
                // With no closing quote, the token stops before the last character. For the input
                // "abc with no closing quote the token is ab and rest is empty.
                if (endOfToken < 0)
                {
                    Loger.log("story: No terminating quote found");
                    endOfToken = input.Length - 1;
                }
                rest = input.Substring(endOfToken + 1);
                return input.Substring(positionAfterSpaces + 1, Math.Max(0, endOfToken - positionAfterSpaces - 1));
            }
            // Returns "=" as its own token and trims trailing whitespace from the rest.
            if (input[positionAfterSpaces] == '=')
            {
                rest = input.Substring(1);
                rest = rest.TrimEnd(" \r\n\t".ToCharArray());
                return "=";
            }

            // A plain token ends at the next space or "=", so a=b gives a, then =, then b. The
            // delimiter stays at the front of rest.
            endOfToken = input.IndexOfAny(new char[] { ' ', '=' }, positionAfterSpaces);
            if (endOfToken < 0)
                endOfToken = input.Length;
            rest = input.Substring(endOfToken);
            return input.Substring(positionAfterSpaces, endOfToken - positionAfterSpaces);
        }

    }

    public class Fn
    {
        public string name = "";
        public List<Tokens> code = new List<Tokens>();
        public string prefix = ""; //should be the storyname 
        public Fn()
        {

        }
        /// <summary>
        /// Names that already contain a dot are treated as qualified and returned unchanged.
        /// Otherwise the prefix is added: prefix "heathrow" with "start" gives "heathrow.start",
        /// and an empty prefix gives ".start".
        /// </summary>
        public string addprefix(string x)
        {
            if (x.Contains("."))
                return x;
            return prefix + "." + x;
        }
    }

    public class Character
    { 
        public string name;
        public string face;
        public string skin;
        public Bag bag;
        public string baguid; // Unique ID for this bag (if there is one)
        public Vec3 create_at;

        public Character()
        {
        }
    }
    public class AnEvent
    {
        public string type;
        public string name; // Player name
        public Area area;
        public bool isinside = false;
        public string action;
        public AnEvent()
        {
        }
        /// <summary>
        /// Logs the area bounds only when an area is given; a null area is stored without logging.
        /// </summary>
        public AnEvent(string type, string name, string action, Area area)
        {
            this.type = type;
            this.name = name;
            this.action = action;
            this.area = area;
            if (area != null)
                Loger.log("story: Add anevent with name {0} and area {1} {2}",name,area.start,area.end);
        }
    }
    /// <summary>
    /// Maps a command word to its Scode. The shared static list is filled once, on the first find.
    /// </summary>
    public class Statement
    {
        public string help;
        public string name;
        public Scode scode;
        static bool done;
        public Statement(Scode scode, string help)
        {
            this.scode = scode;
            // Name is the lowercased enum name, so Scode.Open_menu matches "open_menu" but not
            // "Open_menu".
            this.name = scode.ToString().ToLower();
            this.help = help;
        }
        static void add(Scode scode, string help)
        {
            statements.Add(new Statement(scode, help));
        }

        /// <summary>
        /// Linear search over the table. A word with no entry, including one in a different case,
        /// returns Scode.Error.
        /// </summary>
        public static Scode find(string x)
        {
            if (!done)
                init();
            foreach (Statement s in statements)
            {
                if (s.name == x)
                    return s.scode;
            }
            return Scode.Error;
        }
        /// <summary>
        /// done is set before the entries are added, so later calls to find do not fill the list
        /// again.
        /// </summary>
        public static void init()
        {
            done = true;
            add(Scode.Character, "Start definition of character");
            add(Scode.Face, "Set face image for this character");
            add(Scode.Skin, "Set skin image for this character");
            add(Scode.Create_character, "Create a Non Player Character");
            add(Scode.Cuboid, "Import a cubic block from a saved file and place somewhere");
            add(Scode.End, "End of story/character etc...");
            add(Scode.Fn, "Start of function definition");
            add(Scode.Intro, "The thing this character will say when clicked on");
            add(Scode.Justsay, "Something this character will say immediately");
            add(Scode.None, "Do nothing");
            add(Scode.Open_menu, "Open the NPC menu");
            add(Scode.Option, "Add option to the NPC menu");
            add(Scode.Options_clear, "Remove all options from the NPC menu");
            add(Scode.Hint_add, "Add hint");
            add(Scode.Hint_clear, "Remove all hints");
            add(Scode.Run, "Run a function");
            add(Scode.Setevent, "Set a callback event");
            add(Scode.Setguide, "Set the guide point for this story");
            add(Scode.Transport, "Transport player to 'place' named (cuboid)");
            add(Scode.Setmode, "Set the behavior mode for this NPC");
            add(Scode.Story, "Start of this story definition.");
            add(Scode.Globalname, "Global namespace for this script");
            add(Scode.Drop, "Drop a block of some sort");
            add(Scode.Scriptend, "The end of the story, deactivates events");
            add(Scode.Theend, "The end of the story, deactivates events (obsolete)");
            add(Scode.Next_quest, "Start the next quest, single fire event");
            add(Scode.Chain, "Start another story as a sub plot of this one, all such stories should end in _chain");
            add(Scode.Builtin, "Call a builtin function, joke....");
        }

        /// <summary>
        /// Filled by init; find reads it in insertion order and returns the first entry whose name
        /// matches.
        /// </summary>
        static List<Statement> statements = new List<Statement>();
    }
}
