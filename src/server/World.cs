using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.server
{
    public class World
    {
        public const int USEDSZ = 64;
        public static World world_server;
        public static World world_open_server(string name, string slot, bool isserver, string s3, string s4, int realm) { throw new NotImplementedException(); }
        public static World world_open_server(WorldSettings wset, string slot, bool isserver) { throw new NotImplementedException(); }
        public static World makeonly(WorldSettings wset, string slot, bool isserver) { throw new NotImplementedException(); }
        public static World witch(int realm) { throw new NotImplementedException(); }
        public static void close_all() { throw new NotImplementedException(); }
        public static void flush() { throw new NotImplementedException(); }
        public static bool isready() { throw new NotImplementedException(); }
        public static int players_total() { throw new NotImplementedException(); }
        public static string mapname() { throw new NotImplementedException(); }
        public static string pathslot(string slot) { throw new NotImplementedException(); }
        public static string backupslot(string slot) { throw new NotImplementedException(); }
        public static void auto_backup(WorldInfo wi) { throw new NotImplementedException(); }
        public static void auto_restore(WorldInfo wi, int restoreindex) { throw new NotImplementedException(); }
        public static void delete(string worldname) { throw new NotImplementedException(); }
        public static bool rename(string worldname, string newname, out string reason) { throw new NotImplementedException(); }
        public Chunks chunks;
        public WorldSettings wset;
        public WorldAcl acl;
        public Details details;
        public Stories stories;
        public bool isserver;
        public bool safemode;
        public int realm;
        public float world_time;
        public float day_length;
        public float gravity;
        public int mline;
        public int viewdistance;
        public Random rand;
        public Vall vall;
        public bool[,] usedplaces;
        public List<Player> lclplayers;
        public List<Bag> blackholes;
        public int wline;
        public int gateman_next;
        public int screamer_total;
        public int fishbot_total;
        public int duckbot_total;
        public float last_fishbot;
        public float last_duckbot;
        public float last_screamer;
        public int monster_recent;
        public int monster_total;
        public int monster_max() { throw new NotImplementedException(); }
        public int monster_count(Vector3 at, int radius) { throw new NotImplementedException(); }
        public int monster_count2d(int x, int z, int radius) { throw new NotImplementedException(); }
        public float light_level() { throw new NotImplementedException(); }
        public void spawn_monster(Vector3 at, string vname) { throw new NotImplementedException(); }
        public void create_tree(Vector3i at, Blockid bid, string treetype) { throw new NotImplementedException(); }
        public void drop_thing(Motion m, string vname) { throw new NotImplementedException(); }
        public void drop_thing_here(Motion m, string vname) { throw new NotImplementedException(); }
        public float wayward_smooth(int x, int z, float ground) { throw new NotImplementedException(); }
        public void script_auto(Vector3 at) { throw new NotImplementedException(); }
        public bool wifi_get(string name) { throw new NotImplementedException(); }
        public bool find_portal(Vector3 at) { throw new NotImplementedException(); }
        public void build_portal(Vector3 at, string name) { throw new NotImplementedException(); }
        public void cuboid_load(string name, Vector3i at, int dir) { throw new NotImplementedException(); }
        public float time_seconds() { throw new NotImplementedException(); }
        public int time_secondsi() { throw new NotImplementedException(); }
        public float timeofday() { throw new NotImplementedException(); }
        public bool isday() { throw new NotImplementedException(); }
        public void set_time(double t) { throw new NotImplementedException(); }
        public bool inspace() { throw new NotImplementedException(); }
        public bool iswave() { throw new NotImplementedException(); }
        public bool get_exit() { throw new NotImplementedException(); }
        public void set_exit() { throw new NotImplementedException(); }
        public void clear() { throw new NotImplementedException(); }
        public void log(string fmt, params object[] args) { throw new NotImplementedException(); }
        public string path() { throw new NotImplementedException(); }
        public void world_save() { throw new NotImplementedException(); }
        public bool peaceful_get() { throw new NotImplementedException(); }
        public void peaceful_set(bool peaceful) { throw new NotImplementedException(); }
        public void set_tutorial(bool tutorial) { throw new NotImplementedException(); }
        public void onupdateframe(double elap) { throw new NotImplementedException(); }
        public void render() { throw new NotImplementedException(); }
        public void render_late() { throw new NotImplementedException(); }
        public void render_me() { throw new NotImplementedException(); }
        public void touch_textures() { throw new NotImplementedException(); }
        public void add_user(UserQue userque) { throw new NotImplementedException(); }
        public void logoff(string user) { throw new NotImplementedException(); }
        public Player player_find(string uid) { throw new NotImplementedException(); }
        public Player player_findadd(Player p) { throw new NotImplementedException(); }
        public Player player_findadd(string user) { throw new NotImplementedException(); }
        public void player_remove(Player p) { throw new NotImplementedException(); }
        public void player_remove_realm(Player p, bool b) { throw new NotImplementedException(); }
        public void player_move_others(Player p) { throw new NotImplementedException(); }
        public void force_player_move(Player p) { throw new NotImplementedException(); }
        public void moveuser(string user, Motion motion) { throw new NotImplementedException(); }
        public List<Player> players_list() { throw new NotImplementedException(); }
        public List<Player> players_alive() { throw new NotImplementedException(); }
        public List<Player> players_list_safe() { throw new NotImplementedException(); }
        public void players_show() { throw new NotImplementedException(); }
        public Player find_nearest_player(Vector3 at) { throw new NotImplementedException(); }
        public void ondead(Player p) { throw new NotImplementedException(); }
        public void speak_player(string msg, Player p) { throw new NotImplementedException(); }
        public void serverclick(Player p) { throw new NotImplementedException(); }
        public void story_action(Player p, string data) { throw new NotImplementedException(); }
        public void action_spell(Aspell spell, Player p) { throw new NotImplementedException(); }
        public void swing_sword(Player p, Vec3 at, Vec3 dir) { throw new NotImplementedException(); }
        public void magicfeather(Vec3 at, Player p) { throw new NotImplementedException(); }
        public bool radius_exceeded(Vector3 at, float extra) { throw new NotImplementedException(); }
        public bool wayward_safe(int x, int z) { throw new NotImplementedException(); }
        public void wayward_wall_broken(Vector3i at) { throw new NotImplementedException(); }
        public Bag bag_find(string uid) { throw new NotImplementedException(); }
        public Bag bag_find_anywhere(string uid) { throw new NotImplementedException(); }
        public Bag bag_findadd(Bag b) { throw new NotImplementedException(); }
        public void bag_insert(Bag b, bool send) { throw new NotImplementedException(); }
        public void remove_bag(Bag b, string why) { throw new NotImplementedException(); }
        public void remove_bag_server(Bag b, string why) { throw new NotImplementedException(); }
        public void remove_monsters() { throw new NotImplementedException(); }
        public Bag create_thing_send(Motion m, string vname, bool b1, bool b2, string npcname = null) { throw new NotImplementedException(); }
        public void create_floating(Vector3 at, Vector3 look, Vector3 force, string vname, int n, Item item, int duration = 0) { throw new NotImplementedException(); }
        public void create_gift(Vector3 at, double n) { throw new NotImplementedException(); }
        public void create_flash(Vec3 at) { throw new NotImplementedException(); }
        public void spawn_creature(Vector3 at, string vname) { throw new NotImplementedException(); }
        public Bag find_nearest_creature(Bag me, Vector3 at, string vname) { throw new NotImplementedException(); }
        public Bag find_nearest_npc(Vector3 at) { throw new NotImplementedException(); }
        public void set_block(Vector3i at, Blockid bid, int dir) { throw new NotImplementedException(); }
        public void set_block(Blocksend bs, bool b) { throw new NotImplementedException(); }
        public void set_block_far(Vector3i at, Blockid bid, int dir) { throw new NotImplementedException(); }
        public void place_block(Player p, Vector3i at, Blockid bid, int dir) { throw new NotImplementedException(); }
        public void destroy_block(Vec3 at, Blockid bid, Player p) { throw new NotImplementedException(); }
        public void destroy_block(Vector3i at, Blockid bid, Player p) { throw new NotImplementedException(); }
        public void upload_block(Extra e) { throw new NotImplementedException(); }
        public void fill_cube(Vector3i a, Vector3i b, Blockid bid, Blockid was) { throw new NotImplementedException(); }
        public void cuboid_erase(Area a) { throw new NotImplementedException(); }
        public int blocks_count(Vector3i at, int radius, Blockid bid) { throw new NotImplementedException(); }
        public List<Vector3i> find_blocks(Blockid bid, int radius = 0) { throw new NotImplementedException(); }
        public Gcube find_block_looking_at2(Player p, bool b, float near) { throw new NotImplementedException(); }
        public Vector3 intersect_block(Player p, Vector3 v, Vector3 size, out Vector3 pos, float reach) { throw new NotImplementedException(); }
        public float ground_height(Vector3i at) { throw new NotImplementedException(); }
        public float ground_height(float x, float y, float z) { throw new NotImplementedException(); }
        public Vec3 ground_normal(float x, float y, float z) { throw new NotImplementedException(); }
        public void ground_smooth(Vector3 at) { throw new NotImplementedException(); }
        public void smoothclick(Vector3i at) { throw new NotImplementedException(); }
        public bool smooth_grass(Chunk c, string why) { throw new NotImplementedException(); }
        public void decorate(Chunk c) { throw new NotImplementedException(); }
        public void dig_explosion(Vector3 at, Blockid bid) { throw new NotImplementedException(); }
        public void tool_tunnel(Vector3 at, Vector3 look, int width, int length) { throw new NotImplementedException(); }
        public void transmog(Vector3 at) { throw new NotImplementedException(); }
        public void make_mine(Vector3 at) { throw new NotImplementedException(); }
        public Vector3i random_place(bool near, string name) { throw new NotImplementedException(); }
        public void random_used(Vector3i at, bool b) { throw new NotImplementedException(); }
        public void script_run(Vector3 at) { throw new NotImplementedException(); }
        public void script_stop(Vector3 at) { throw new NotImplementedException(); }
        public void script_end_event() { throw new NotImplementedException(); }
        public void wifi_set(string text, bool on, float f) { throw new NotImplementedException(); }
        public void send_event(EventBag ev, Player p = null) { throw new NotImplementedException(); }
        public void send_event_near(Vector3 at, EventBag ev) { throw new NotImplementedException(); }
        public void send_event_others(EventBag ev, Player except) { throw new NotImplementedException(); }
        public void send_bag(UserQue uq, Bag b, string why) { throw new NotImplementedException(); }
        public void send_bagorplayer(Bag b, string why) { throw new NotImplementedException(); }
        public void send_player(Player p, bool b, string why) { throw new NotImplementedException(); }
        public void send_player_speed(Player p) { throw new NotImplementedException(); }
        public void send_player_tome(Player p) { throw new NotImplementedException(); }
        public void send_inventory_item(Player p, int idx) { throw new NotImplementedException(); }
        public void send_inventory_tome(Player p) { throw new NotImplementedException(); }
        public void send_inventory_toothers(Player p, bool b) { throw new NotImplementedException(); }
        public void send_inventory_touser(Player p) { throw new NotImplementedException(); }
        public void send_sound(Vector3 at, string sound) { throw new NotImplementedException(); }
        public void send_speak_near(string msg, Vector3 at, int radius) { throw new NotImplementedException(); }
        public void send_stories(Player p) { throw new NotImplementedException(); }
        public void send_time(Player p = null) { throw new NotImplementedException(); }
        public void send_tousers() { throw new NotImplementedException(); }
        public void send_misc() { throw new NotImplementedException(); }
    }
}
