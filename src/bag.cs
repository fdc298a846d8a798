/*
 * Models one game entity (a bag), whether a dropped block, missile, creature, NPC or player, and
 * ties its saved state to a live Toy visual and to the server World. Public fields travel as JSON:
 * motion rides in mstring, flag bits in bflags, and ignored numeric fields are packed into mval by
 * set_mval before ToString and unpacked by get_mval in FromString. The constructor and FromString
 * both build the Toy through visual() from vname, and return no Toy for players. Each frame tick()
 * fires fuses, applies burning, loads faces and, for NPCs only, runs the behaviour picked by
 * set_behaviour. tick_second() ends freezes and counts down life, and face textures wait in a
 * static queue until do_faceque loads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using OpenTK;
namespace balls
{
public class Bag
{
      /// <summary>
      /// Seconds of life left, decremented by tick_second for bags that are neither NPCs nor
      /// players; on reaching zero the bag is marked deleted. Zero means no countdown, since only
      /// positive values are decremented. Set from default_life and carried in mval slot 0.
      /// </summary>
      [JsonIgnore]
      public int life_left = 0;
      
      /// <summary>
      /// Identifier built by newuid and copied across by apply; hit uses the hitter's uid in the
      /// Swing event.
      /// </summary>
      public string uid = "";
      public string vname = "";
      [JsonIgnore]
      public float health = 1f;
      
      /// <summary>
      /// Behaviour name switched on in tick. set_behaviour stores "fight" as "follow", with
      /// ishostile set.
      /// </summary>
      public string behaviour = "none";
      public string npcname = "";
      public string fface = "";
      public string sskin = "";
      /// <summary>
      /// Holds "storyid:action" once setevent receives an "ondeath" event; while non-null, ondeath
      /// hands this bag to world.stories.
      /// </summary>
      public string story_ondeath = null;
      [JsonIgnore]
      public Motion motion = new Motion();
      /// <summary>
      /// JSON carries motion only through this property. Deserializing replaces the Motion object,
      /// and FromString builds the Toy only afterwards, so the Toy shares the deserialized motion.
      /// </summary>
      public string mstring { get { return motion.ToString(); } set { motion = Motion.FromString(value);} } 
      

      [JsonIgnore]
      public int route_upto = 0;
      
      public ToyMode toymode;
      public Vec3 target;
      public Item item;
      [JsonIgnore]
      public float follow_max = 25.0f;
      [JsonIgnore]
      public float follow_speed = 1.0f;
      /// <summary>
      /// Trigger filled by setevent for "place", "holding" and "nearplayer" events; place_block
      /// consumes only the "place" kind.
      /// </summary>
      public PlaceEvent place = new PlaceEvent();
      /// <summary>
      /// Lines idle broadcasts at random. Created lazily by hint_add or hint_clear and locked on
      /// itself while read or changed.
      /// </summary>
      public List<string> hints;
      public DateTime hints_last = DateTime.UtcNow;
      public Vec3 disk_at;
      
      /// <summary>
      /// Cells from Route.doit, followed by follow_route. Null means no route is active.
      /// </summary>
      public List<Vector3i> route_path;
      public Menu npcmenu = new Menu();
      /// <summary>
      /// Flat float array carrying JsonIgnore'd numbers over JSON; set_mval and get_mval must keep
      /// the same 13-slot order.
      /// </summary>
      public float[] mval;
      [JsonIgnore]
      public float last_sent = 0;
      [JsonIgnore]
      public bool noselect = false;
      [JsonIgnore]
      public int safe_till = 0;
      [JsonIgnore]
      public string wasbehaviour = null;
      [JsonIgnore]
      public int nstack = 1;
      /// <summary>
      /// Bit set indexed by Bflags; the bool properties below are views of it. It is serialized
      /// while they are not, so every flag travels through this single int.
      /// </summary>
      public int bflags = 0;
      [JsonIgnore]
      public bool iscreative {get{return(get_bflag(Bflags.iscreative)); } set { set_bflag(Bflags.iscreative,value); } } 
      [JsonIgnore]
      public bool isbaby {get{return(get_bflag(Bflags.isbaby)); } set { set_bflag(Bflags.isbaby,value); } } 
      [JsonIgnore]
      public bool dead {get{return(get_bflag(Bflags.dead)); } set { set_bflag(Bflags.dead,value); } } 
      [JsonIgnore]
      public bool target_fast {get{return(get_bflag(Bflags.target_fast)); } set { set_bflag(Bflags.target_fast,value); } } 
      [JsonIgnore]
      public bool istame {get{return(get_bflag(Bflags.istame)); } set { set_bflag(Bflags.istame,value); } } 
      [JsonIgnore]
      public bool isplayer {get{return(get_bflag(Bflags.isplayer)); } set { set_bflag(Bflags.isplayer,value); } } 
      [JsonIgnore]
      public bool ishostile {get{return(get_bflag(Bflags.ishostile)); } set { set_bflag(Bflags.ishostile,value); } } 
      [JsonIgnore]
      public bool isnpc {get{return(get_bflag(Bflags.isnpc)); } set { set_bflag(Bflags.isnpc,value); } } 
      [JsonIgnore]
      public bool animate_death {get{return(get_bflag(Bflags.animate_death)); } set { set_bflag(Bflags.animate_death,value); } } 
      [JsonIgnore]
      public bool deleted {get{return(get_bflag(Bflags.deleted)); } set { set_bflag(Bflags.deleted,value); } } 
      [JsonIgnore]
      public bool isonfire {get{return(get_bflag(Bflags.isonfire)); } set { set_bflag(Bflags.isonfire,value); } } 
      [JsonIgnore]
      public bool isfrozen {get{return(get_bflag(Bflags.isfrozen)); } set { set_bflag(Bflags.isfrozen,value); } } 
      [JsonIgnore]
      public bool isempty {get{return(get_bflag(Bflags.isempty)); } set { set_bflag(Bflags.isempty,value); } } 
      [JsonIgnore]
      public float tpassed = 0;
      [JsonIgnore]
      public float alive_at = 0;
      [JsonIgnore]
      public float shield = 0;
      
      [JsonIgnore]
      private float frozen_time = 0;
      
      public int jet = 0;
      
      [JsonIgnore]
      public float expires = 0;
      [JsonIgnore]
      public float created = 0;
      [JsonIgnore]
      public float created_tick = 0;
      [JsonIgnore]
      public float timer_at = 0;
      [JsonIgnore]
      public float headangle = 0;
      /// <summary>
      /// nuid counts uids handed out by this process, and uidbase is fixed from the clock on the
      /// first call, so two runs do not reuse the same uid text.
      /// </summary>
      private static int nuid = 0;
      private static long uidbase = 0;
      public void options_clear()
      {
       npcmenu.options.Clear();
      }
      /// <summary>
      /// Runs on the server only. Once safe_till has passed it switches to Fight mode, then, if at
      /// least one hint exists and the last was shown over 60 seconds ago, broadcasts a random hint
      /// as scroll text. Example: three hints, the last shown 61 s ago, Next(3) picks index 0, 1 or
      /// 2.
      /// </summary>
      public void idle()
      {
        if(world == null)
            return;
        if(!world.isserver)
            return;
        if(safe_till < world.time_secondsi())
        {
            toymode = ToyMode.Fight;
            last_sent = 0;
        }
      
        if(hints!=null)
        {
            lock(hints)
            {
                if(hints.Count() == 0)
                    return;
                if(hints_last.age().TotalSeconds > 60)
                {
                    int n = world.rand.Next(hints.Count());
                    world.send_event(new EventBag(EventID.ScrollText,hints[n]));
                    hints_last = DateTime.UtcNow;
                }
            }
        }
      }
      
      [JsonIgnore]
      public float meander_time = 0;
      [JsonIgnore]
      public Vector3 meander_origin = new Vector3();
      /// <summary>
      /// Every 5 seconds of summed elap, picks a slow follow target offset from the current
      /// position by -20 to 19 on X and Z (Next's upper bound is exclusive), then tries to lay a
      /// gateway where the bag stands.
      /// </summary>
      public void gateman_meander(float elap)
      {
        meander_time += elap;
        if(meander_time > 5.0f)
        {
            Random r = new Random();
            Vector3 target = new Vector3(motion.at);
            target.X += r.Next(-20,20);
            target.Z += r.Next(-20,20);
            set_target_slow(new Vec3(target),"behaviour_Follow");
            follow_speed = 0.5f;
            meander_time = 0;
            lay_gateway(motion.at);
        }
      }
      /// <summary>
      /// Places a Gateway block and plays the explosion sound only when blocks_count finds none
      /// with the 7 passed around the position, so gateways are not stacked close together.
      /// </summary>
      private void lay_gateway(Vector3 at)
      {
        if(world.blocks_count(new Vector3i(at), 7, Blockid.Gateway) < 1)
        {
            world.set_block_far(new Vector3i(at), Blockid.Gateway , 0);
            world.send_sound(at,"sounds/explosion.wav");
        }
      }
      
      [JsonIgnore]
      public Vector3 wasat = new Vector3();
      [JsonIgnore]
      private int route_timer = 0; 
      [JsonIgnore]
      public Toy toy;
      
      [JsonIgnore]
      public DateTime onfire_till = DateTime.UtcNow;
      
      [JsonIgnore]
      ModeFill mfill = null;
      [JsonIgnore]
      int timer_stuck = 0;
      
      [JsonIgnore]
      ModeBuild mbuild = null;
      [JsonIgnore]
      BagMode bmode = null;
      
      [JsonIgnore]
      public balls.server.World world;
      [JsonIgnore]
      public bool need_redraw = false;
      [JsonIgnore]
      public Mtexture face;
      [JsonIgnore]
      public Mtexture skin;
      /// <summary>
      /// Set by face_step so that each bag starts loading its face only once.
      /// </summary>
      [JsonIgnore]
      bool face_got = false;
      
      /// <summary>
      /// Freezes for six world seconds; tick_second later clears the flag and sends the bag.
      /// </summary>
      public void freeze()
      {
        isfrozen = true;
        frozen_time = world.time_seconds()+6.0f;
      }
      
      /// <summary>
      /// Straight-line distance from the current position to target, in 3D.
      /// </summary>
      public double gap()
      {
        Vector3 d = target.vector3()-motion.at;
        double dist = Math.Abs(d.Length);
        return(dist);
      }
      /// <summary>
      /// Clears the bit and then sets it again when istrue, so repeated sets are harmless. Example:
      /// isfrozen is 11, so the mask is 1&lt;&lt;11 = 2048.
      /// </summary>
      public void set_bflag(Bflags f, bool istrue)
      {
        int bit = 1 << (int)f;
        bflags &= ~bit;
        if(istrue)
            bflags |= bit;
      }
      /// <summary>
      /// Bits up to 13 are used, so a set bit always gives a positive and-result.
      /// </summary>
      public bool get_bflag(Bflags f)
      {
        int bit = 1<<(int)f;
        if((bflags&bit) > 0)
        return true;
        return false;
      }
      /// <summary>
      /// Values are bit positions in bflags, not masks; isjet has no property in this class.
      /// </summary>
      public enum Bflags
      {
          iscreative=0,
          isbaby=1,
          dead = 2,
          target_fast = 3,
          istame = 4,
          isplayer = 5,
          ishostile = 6,
          isnpc = 7,
          animate_death = 8,
          deleted = 9,
          isonfire = 10,
          isfrozen = 11,
          isempty = 12,
          isjet = 13,
     }
      
      /// <summary>
      /// Creates the build mode on first use so the cuboid can be handed over before any "build"
      /// behaviour starts.
      /// </summary>
      public void set_cuboid(Cuboid c)
      {
          Loger.log("bag: set_cuboid occurring");
          if(mbuild == null)
            mbuild = new ModeBuild(this);
            
          mbuild.set_cuboid(c);
      }     
      /// <summary>
      /// Steers toward route_path one cell at a time and returns false when there is no route. The
      /// route is dropped after 300 calls or when the last cell is passed. Each target is the cell
      /// centre: cell (10,5,3) aims at (10.5,5,3.5) and advances within 0.5. The desired speed is a
      /// direction of length 2, and motion.speed moves 5% toward it per call.
      /// </summary>
      public bool follow_route()
      {
        Motion m = toy.motion;
        
        if(route_path == null)
            return false;
        
        if((++route_timer > 300))
        {
            route_path = null;
            route_timer = 0;
            route_upto = 0;
            return false;
        }
        if(route_upto >= route_path.Count())
        {
            route_path = null;
            route_upto = 0;
            route_timer = 0;
            return false;
        }
        Vector3 t = route_path[route_upto].tovec3();
        t.X += 0.5f;
        t.Z += 0.5f;
        
        Vector3 d = t-m.at;
        if(Math.Abs(d.Length) < 0.5f)
            route_upto++;
        d.Normalize();
        d *= 2.0f; // speed
        m.set_uspeed(d);
        motion.speed = (motion.uspeed * 0.05f) + (motion.speed*0.95f);
        return true;
      }
      public void set_target_slow(Vec3 target, string reason)
      {
        this.target = target;
        target_fast = false;
      }
      public void set_target(Vec3 target, string reason)
      {
        this.target = target;
        target_fast = true;
      }
      [JsonIgnore]
      public DateTime lastdrown;
      
      /// <summary>
      /// Takes one of the block from the nearest player's inventory and resends that inventory.
      /// Returns false without a nearby player, otherwise the result of inventory_used.
      /// </summary>
      public bool useblock(Blockid bid)
      {
        Loger.log("bag: useblock {0}",bid);
        Player p = world.find_nearest_player(motion.at);
        if(p == null)
            return false;
        int index = p.inventory_findsome(bid);
        
        bool ret = p.inventory_used(index, 1);
        world.send_inventory_tome(p);
        Loger.log("bag: useblock {0} index {1} ret={2}",bid,index,ret);
        return(ret);
      }
      public void hint_clear()
      {
        // Resetting hints_last means idle waits a full 60 seconds before showing a new hint.
        hints_last = DateTime.UtcNow;
        if(hints == null)
            hints = new List<string>();
        lock(hints)
            hints.Clear();
      }
      public void hint_add(string txt)
      {
        if(hints == null)
            hints = new List<string>();
        lock(hints)
            hints.Add(txt);
      }

      public void set_option(string txt,string action)
      {
        npcmenu.add(txt,action);
      }
      public float toy_height()
      {
        if(toy == null)
            return 0;
        return(toy.toy_height());
      }
      /// <summary>
      /// Players in creative mode take no hits. The Toy applies the effect on both sides; on the
      /// server a Swing event is sent for the hitter, then the updated player (with its speed
      /// unless the hit is starving) or bag is sent to clients.
      /// </summary>
      public void hit(float f,Vector3 dir,Hit h,Bag hitter)
      {
        if(isplayer && iscreative)
            return;

        if(world != null) {
          Loger.log("bag.hit {0} {1} ",vname,world.isserver);
        }
        
        if(toy != null)
            toy.hit(f,dir,h,hitter);
        if(world == null)
            return;
        if(world.isserver)
        {
            if(hitter != null)
            {
               world.send_event(new EventBag(EventID.Swing, hitter.uid));
            }
            if(isplayer)
            {
                Loger.log("BAG: sending hit to player " );
                world.send_player( (Player)this ,true,"hit");
                if(h != Hit.starving)
                    world.send_player_speed((Player)this);
            }
            else
            {
                world.send_bag(null,this,"hit");
            }
        }
        
      }
      public double distance2d(Vector3 at)
      {
        // Distance on the X–Z plane only. Example: (0,?,0) to (3,?,4) gives 5.
        return(Math.Sqrt(Math.Pow(at.X - motion.at.X,2) + Math.Pow(at.Z - motion.at.Z,2)));
      }
      public void onfire_stop()
      {
        // Fire is a deadline: stopping moves it 5 s into the past and starting 5 s ahead, and
        // check_onfire is true while the deadline has not yet passed.
        onfire_till = DateTime.UtcNow.AddSeconds(-5);
      }
      public void onfire_start()
      {
        onfire_till = DateTime.UtcNow.AddSeconds(5);
      }
      public bool check_onfire()
      {
        if(onfire_till.CompareTo(DateTime.UtcNow) < 0)
            return(false);
        Loger.log("Bag is on fire {0} vname {1}",onfire_till.Subtract(DateTime.UtcNow),vname);
        return(true);
      }
      public void set_intro(string txt)
      {
            Loger.log("Bag: set_intro {0} ",txt);
            npcmenu.intro = txt;
      }
      /// <summary>
      /// For creatures only X and Z are offset by half the size, so Y stays at the feet; other toys
      /// subtract half the full size on every axis.
      /// </summary>
      public Vector3 corner()
      {
        if(toy.iscreature)
        {
            Vector3 at = new Vector3(motion.at);
            at.X -= toy.tsize.X/2.0f;
            at.Z -= toy.tsize.Z/2.0f;
            return(at);
        }
        else
            return(motion.at - (toy.tsize* 0.5f));
      }
      /// <summary>
      /// Zero when no world is attached, so callers before attachment get a fresh age.
      /// </summary>
      public float age_seconds()
      {
        if(world == null)
            return 0;
        return(world.time_secondsi() - created_tick);
      }
      public int age()
      {
        return((int)(this.world.time_seconds() - created));
      }
      /// <summary>
      /// Clamps the result to 0 to 1. Example: 0.9 + 0.3 gives 1, and 0.1 - 0.5 gives 0.
      /// </summary>
      public void raw_health_add(float f)
      {
        health += f;
        if(health < 0)
            health = 0;
        if(health > 1)
            health = 1;
      }
      
      /// <summary>
      /// Only marks the bag deleted; removing it is left to whatever checks the flag.
      /// </summary>
      public void doexpire()
      {
        if(world != null && expires != 0 && expires < world.time_seconds())
        {
            Loger.log("Bag: doexpire is removing bag {0} {1} {2} {3}",expires,this.world.time_seconds(),this.world.time_seconds() - expires,npcname);
            deleted = true;
        }
      }
      /// <summary>
      /// Produces "uid_&lt;count&gt;_&lt;ticks&gt;", where the count rises with each call in this
      /// process.
      /// </summary>
      public void newuid()
      {
        if(uidbase == 0)
            uidbase = DateTime.UtcNow.Ticks;
        uid = string.Format("uid_{0}_{1}",nuid++,uidbase);
      }
      public float age_ticks()
      {
        	return(this.world.time_seconds() - created_tick);
      }
      /// <summary>
      /// world is assigned before visual() runs because some toys, such as the grenade, read
      /// bag.world and change expires and timer_at, which the lines above have just set.
      /// default_life runs while bflags is still zero, so only vname decides it. A player returns
      /// no Toy and leaves this constructor early.
      /// </summary>
      public Bag(string vname, int n, bool visible, balls.server.World world,Item item)
      {
        
        if(vname.Length == 0)
            throw new Exception("bag creation with no name");
        created = world.time_seconds();    
		expires = world.time_seconds()+3600;
        created_tick = world.time_seconds();
        nstack = n;
        this.item = item;
        this.world = world;
        newuid();
        this.vname = vname;
        life_left = default_life();
        toy = Bag.visual(vname,1,motion,!visible, this);
        n=1; // we do not support stacking in the toy system.
        if(toy == null)
            return;
        toy.invisible = ! visible;
        toy.motion = motion;
        toy.bag = this;
        
        if(toy.sound != null)
            toy.sound.volume = Reality.volume_monsters;
        
        
      }
      /// <summary>
      /// Zero, meaning no countdown, for players and NPCs; 480 seconds for dropped blocks ("block_"
      /// names); 60 seconds for everything else.
      /// </summary>
      public int default_life()
      {
        	int life = 60; // one minute default life.
    	if(vname == "player")
    		return 0;
    	if(vname == "npc")
    		return 0;
        if(isnpc)
            return 0;
    	if(vname.StartsWith("block_"))
    		return 480;
        
        	return(life);
      }
      [JsonIgnore]
      List<Talkentry> tosaylist = new List<Talkentry>();
      /// <summary>
      /// Removes and returns the oldest queued line. When that empties the queue it restores the
      /// saved behaviour, turning "meander" into "watch". Returns null when nothing is queued.
      /// </summary>
      public Talkentry tosay_pop()
      {
        lock(tosaylist) {
          if(tosaylist.Count() > 0)
          {
            var ret = tosaylist[0];
              tosaylist.RemoveAt(0);
              if(tosaylist.Count() == 0)
              {
                  if(wasbehaviour == "meander")
                    wasbehaviour = "watch";
                    
                  set_behaviour(wasbehaviour);
              }
              return(ret);
          }
        }
        return(null);
      }
      /// <summary>
      /// A deleted bag cannot walk over and speak, so the callback runs at once and the text is
      /// broadcast instead. Otherwise the line is queued, and tick's talk case says it when a
      /// player is within 4 units.
      /// </summary>
      public void gosay(string tosay,Action cb)
      {
        if(deleted)
        {
            if(cb != null)
                cb();
            world.send_event(new EventBag(EventID.ScrollText,tosay));
            return;
        }
        lock(tosaylist) {
          if(tosaylist.Count() == 0)
          {
            wasbehaviour = this.behaviour;
          }
          tosaylist.Add(new Talkentry(tosay,cb));
        }
        set_behaviour("talk");
      }
      /// <summary>
      /// bmode sees every event before the type is checked. "build_start" needs mbuild to already
      /// exist, from set_behaviour or set_cuboid. "holding" is stored like "place", but place_block
      /// acts only on "place". Any other type throws after logging.
      /// </summary>
      public void setevent(string storyid,string typ,string action,string blockname)
      {
        Loger.log("bag: setevent {0} {1} {2} isnull={3} vname={4}",typ,action,blockname,storyid == null,vname);
        if(bmode != null)
            bmode.setevent(storyid,typ,action);
        if(typ == "build_start")
            mbuild.set_start_action(storyid, action);
        else if(typ == "ondeath")
        {
            story_ondeath = storyid +":"+action;
        }
        else if(typ == "nearplayer")
        {
            
            place.place_action= action;
            place.place_story = storyid;
            place.place_p1 = blockname;
            place.type = typ;
        }
        else if(typ == "place" || typ == "holding")
        {
            place.type = typ;
            place.place_action = action;
            place.place_story = storyid;
            place.place_blockid = Blockdb.findname(blockname);
            Loger.log("place_blockid is {0} {1}",place.place_blockid,blockname);
        }
        else
        {
            Loger.log("Unknown setevent type {0} {1}",typ,action);
            throw new Exception("Bad setevent");
        }
      }
      
      /// <summary>
      /// Also records the behaviour as the one to return to after the talk queue is spoken.
      /// </summary>
      public bool set_behaviour_more(string x)
      {
        wasbehaviour = x;
        return(set_behaviour(x));
      }
      
      /// <summary>
      /// Resets head angle and hostility, then applies the named behaviour and returns whether it
      /// was recognised; an unknown name is still stored in behaviour. Example: "fight" becomes
      /// "follow" with ishostile true and returns true. "hoverguide" builds a new ModeGuide each
      /// time and starts it.
      /// </summary>
      public bool set_behaviour(string x)
      {
        bool wasknown = false;
        headangle = 0;
        
        if(mfill == null)
            mfill = new ModeFill(this);
        if(mbuild == null)
            mbuild = new ModeBuild(this);
            
        if(bmode != null)
            bmode.set_behaviour(x);
        
        if(toy == null)
            Loger.log("set behaviour BUT TOY IS NULL {0} {1}",x,vname);
            
        Loger.log("BAG: SET_BEHAVIOUR {0} {1} ",x,vname);
            
        ishostile = false;
        
        wasknown = true;
        if(x=="fight")
        {
            ishostile = true;
            x = "follow";
            wasknown = true;
        }
        
        behaviour = x;
        if(x=="fill")
        {
            mfill.start();
        }
        else if(x == "wait")
        {
            ishostile = false;
        }
        else if(x == "build")
        {
            mbuild.start();            
        }
        else if(x == "none")
        {
            ishostile = false;
        }
        else if(x =="talk")
        {
        }
        else if(x=="watch")
        {
        }
        else if(x == "meander")
        {
            meander_origin = motion.at;
        }
        else if(x == "follow_slow" || x == "follow")
        {
        }
        else if(x == "fight")
        {
            ishostile = true;
        }
        else if(x == "hoverguide")
        {
            bmode = new ModeGuide(this);
            bmode.start();
        }
        else
            wasknown = false;

        return(wasknown);
      }
      /// <summary>
      /// Routes toward the nearest player's position.
      /// </summary>
      public void route_test_nearest()
      {
        Player p =  world.find_nearest_player(motion.at);
        route_test_at(p.motion.at);
      }
      /// <summary>
      /// Plans a path from the current cell to v with Route's 30 setting and resets the route
      /// counters. The bag is sent to clients because apply copies route_path and route_upto.
      /// </summary>
      public void route_test_at(Vector3 v)
      {
        
        Route c = new Route(world,30); // should be enough !
        Vector3i at = new Vector3i(motion.at,true);
        Vector3i to = new Vector3i(v,true);
        route_path= c.doit(at,to);
        route_upto = 0;
        route_timer = 0;
        
        
        world.send_bag(null,this,"route");
      }
      /// <summary>
      /// Sets a slow target, then on the server counts calls during which the bag stays within 2
      /// units of wasat. After more than 12 such calls, with the target between 2.5 and 30 away, it
      /// plans a route when none exists or route_timer is past 10. Example: 13 calls stuck at 5
      /// units away triggers route_test_at.
      /// </summary>
      public void hunt_player(Vector3 at)
      {
        set_target_slow(new Vec3(at),"behaviour_Follow");
        
        if(!world.isserver)
            return;
        
        if(timer_stuck == 0)
        {
            wasat = motion.at;
        }
        
        
        if(Math.Abs(motion.distance(wasat)) < 2.0f)
        {
            timer_stuck++;
        }
        else
        {
            timer_stuck = 0;
            wasat = motion.at;
        }
        if(timer_stuck > 12)
        {
            
            if(gap() > 2.5f && gap() < 30.0f)
            {
                if(route_path == null || route_timer > 10)
                {
                    route_test_at(at);
                    timer_stuck = 0;
                    wasat = motion.at;
                }
            }
        }
      }
      public bool inspace()
      {
        return(world.inspace());
      }
      /// <summary>
      /// Does nothing when no player is found; otherwise targets that player and runs the stuck
      /// check.
      /// </summary>
      public void behaviour_follow()
      {
        Loger.log("behaviour_follow occurring {0} server={1}",vname,world.isserver);
        Player p = world.find_nearest_player(motion.at);
        if(p == null)
            return;
        set_target_slow(new Vec3(p.motion.at),"behaviour_Follow");
        hunt_player(p.motion.at);

      }
      /// <summary>
      /// Static queue shared by all bags. Textures are loaded only when do_faceque runs, not in the
      /// caller of que_face.
      /// </summary>
      static List<Bag> faceque = new List<Bag>();
      void que_face()
      {
        lock(faceque)
        {
            faceque.Add(this);
        }
      }
      /// <summary>
      /// Loads face and skin textures for queued bags still flagged face_load, skipping the skin
      /// when no path is set, marks each for redraw, then empties the queue. Holding the lock
      /// throughout keeps que_face from adding during the pass.
      /// </summary>
      public static void do_faceque()
      {
        lock(faceque)
        {
            foreach(Bag b in faceque)
            {
                if(b.face_load)
                {
                    b.face_load = false;
                    Loger.log("DO_FACEQUE: Loading FACE {0} {1}",b.face_path,b.world.isserver? "isserver" : " ISCLIENT");
                    b.face = Mtexture.findadd(b.face_path);
                    if(b.skin_path!= null && b.skin_path.Length >0)
                        b.skin = Mtexture.findadd(b.skin_path);
                    
                    b.need_redraw = true;
                }
            }
            faceque.Clear();
        }
      }
      /// <summary>
      /// NPC faces and skins come from "blocks/&lt;name&gt;.png" using fface and sskin.
      /// </summary>
      void face_force()
      {
        face_path = string.Format("blocks/{0}.png",fface);
        skin_path = string.Format("blocks/{0}.png",sskin);
        face_load = true;
            que_face();
      }
      [JsonIgnore]
      public bool face_load = false;
      [JsonIgnore]
      public string face_path;
      [JsonIgnore]
      public string skin_path;
      
      /// <summary>
      /// Players only, since this is cast to Player. A cached face file less than a day old is used
      /// as is. Otherwise up to 1 MiB is downloaded over it, using 10 second timeouts. On any
      /// failure it falls back to whatever file already sits at the face path.
      /// </summary>
      void face_download()
      {
            Player p = (Player)this;
            string rel = string.Format(Reality.ROOTURL+"/user/face.ashx?user={0}",p.username);
            string fp = p.player_face_path();
            
            if(System.IO.File.Exists(fp))
            {
                DateTime lw = System.IO.File.GetLastWriteTime(fp);
                if( lw.age().TotalDays < 1.0f)
                {
                    Loger.log("face_download: using cached face {0}",fp);
                    face_path = p.player_face_path();
                    face_load = true;
                    que_face();
                    return;
                }
                else
                    Loger.log("face_download: cannot use existing file it's age is {0}",lw.age());
            }
            else
            {
                Loger.log("face_download: existing file doesn't exist {0} ",fp);
            }
            
            if(! System.IO.Directory.Exists(fp.path_only()))
            {
                System.IO.Directory.CreateDirectory(fp.path_only());
            }
            
        try
        {
            Loger.log("face_download: requesting face");
                {
                    var httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(rel);
                    httpWebRequest.Timeout = 10000;
                            httpWebRequest.ReadWriteTimeout = 10000;
                    string httpResponse = string.Empty;
                    using (var httpResponsex = (System.Net.HttpWebResponse)httpWebRequest.GetResponse())
                    {
                         using (var responseReader = new System.IO.BinaryReader(httpResponsex.GetResponseStream()))
                        {
                            var responseData = responseReader.ReadBytes(1048576);
                            using (var writer = new System.IO.FileStream(fp, System.IO.FileMode.Create))
                            {
                                 writer.Write(responseData, 0, responseData.Length);
                            }
                        }
                    }
                      DateTime lw = System.IO.File.GetLastWriteTime(fp);
            Loger.log("face_download: requesting face WORKED {0} {1}",fp,lw.age());
                    
                }
                face_path = p.player_face_path();
                face_load = true;
            que_face();
                
        }
        catch(Exception e)
        {
            Loger.log("face_download fialed probably a netowrk issue... {0} {1}",e.Message ,p.player_face_path());
            face_path = p.player_face_path();
            if(System.IO.File.Exists(face_path))
                face_load = true;
        }
      }
      /// <summary>
      /// Pushes b away and damages it by 7/d², with d at least 1, and has no effect beyond 10.
      /// Example: d = 2 gives power 1.75 and a hit of 0.25. A bag with an armed fuse within 6 units
      /// has its fuse reset to 0.4 past this bag's age, which can chain explosions. The changed bag
      /// or player is then sent to clients.
      /// </summary>
      void explosion_on_bag(Bag b)
      {
            Vector3 dir = new Vector3(this.motion.at);
            dir -= b.motion.at;
            float dist = dir.Length;
            dir.Normalize();
            if(dist < 1) dist = 1;
            if(dist > 10)
            {
                Loger.log("explosion has no affect 10 blocks away {0}",dist);
                return;
            }
            var power = 7.0f / (dist * dist);
            dir *= power;
            if(b.isplayer)
                Loger.log("explosion is affecting player {0} d={1}",dir,dist);
            b.motion.speed -= dir;
            if(b.isplayer)
            Loger.log("Distance to player {0} {1} dist={2}",power,power/7.0f,dist);
            Vector3 away = b.motion.at - this.motion.at;
            away.Normalize();
            away *= 3.0f;
            b.hit(power/7.0f,away,Hit.explosion,null);
            if(dist < 6.0f && b.timer_at > 0)
                b.timer_at = this.age_ticks()+0.4f;
            if(b.isplayer)
                world.send_player((Player)b,true,"explosion");
            else
                world.send_bag(null,b,"explosion");
      }
      
      /// <summary>
      /// timer_at is cleared first so the fuse cannot fire again. Clients stop there. The server
      /// flashes, plays the sound, removes this bag, pushes bags within 10 and all players, and
      /// destroys blocks in the surrounding 3×3×3 whose squared offset is under 3, or under 4 for
      /// Dirt. Example: (1,1,0) gives 2 and is always destroyed; a corner (1,1,1) gives 3 and is
      /// destroyed only if it is Dirt.
      /// </summary>
      public void timer_bang()
      {
          timer_at = 0;
          if(!world.isserver)
            return;
        world.send_event(new EventBag(EventID.Flash,motion.at));
        world.send_sound(motion.at,"sounds/explosion.wav");
        world.remove_bag_server(this,"timerbang");

        List<Bag> l = world.chunks.bags_radius(motion.at,10);
            
        foreach(Bag b in l)
        {
            if(b != this)
            explosion_on_bag(b);
        }
        foreach(Player p in world.players_list())
        {
            explosion_on_bag(p);
        }
        for(int x = -1; x < 2;x++)
        for(int y = -1; y < 2;y++)
        for(int z = -1; z < 2;z++)
        {
            float d = x*x + y*y + z*z;
            Vector3 f = new Vector3(motion.at.X + x,motion.at.Y+y,motion.at.Z+z);
            Vector3i t = new Vector3i(f,true);
            var v = world.chunks.get_blockid(t);
            float limit = 3;
            if(v == Blockid.Dirt)limit = 4;
            if(d < limit)
            world.destroy_block(t,v,null);

        }
      }
      

      /// <summary>
      /// Runs once per second. Freezes end for every bag, but only bags that are neither NPCs nor
      /// players have their life counted down.
      /// </summary>
      public void tick_second()
      {
        if(frozen_time != 0)
        {
        Loger.log("tick_second: frozen time {0} {1} {2}",vname,frozen_time,world.time_seconds());
            if(frozen_time < world.time_seconds())
            {
                Loger.log("tick_second: frozen time {0} {1} {2} RESET, UNFROZEN OCCURRING.",vname,frozen_time,world.time_seconds());
                frozen_time = 0;
                isfrozen = false;
                world.send_bag(null,this,"unfrozen");
            }
        }
        
        
        if(isnpc)
        {
            return;
        }
        if(isplayer)
        {
            return;
        }
        

        if(life_left > 0)
        {
        	life_left--;
        	if(life_left == 0)
        	{
        	    Loger.log("life_left expired {0}",npcname);
        		deleted = true;
	        }
        }
      }
      public void burning()
      {
            // burning bag - is burning, not onfire.
            bool onfire = check_onfire();
            // isonfire follows the fire deadline, and the server sends the bag or player only when
            // it changes.
            if(onfire != isonfire)
            {
                isonfire = onfire;
                if(world.isserver)
                {
                    world.send_bagorplayer(this,"burning");
                }
            }
            if(!isonfire)
                return;
            // burning bag is on fire - the time it has left to burn.
            TimeSpan sp = DateTime.UtcNow.Subtract(lastdrown);
            if(sp.TotalSeconds > 1.0f)
            {
                Loger.log("burning: totalseconds {0} HITTING ",sp.TotalSeconds);
                hit(0.1f,new Vector3(0.1f,0,0.1f), Hit.drowning, null);
                lastdrown = DateTime.UtcNow;
            }
      }
      
      
      
      /// <summary>
      /// The face of an NPC or a player, for the server's tick and a client world's update.
      /// </summary>
      public void face_step()
      {
        // Only an NPC with a face name set, or a player, starts loading a face, and face_got keeps
        // this from repeating.
        if(isnpc && ! face_got && fface != null && fface.Length > 0)
        {
            face_got = true;
            face_force();
        }
        if(isplayer && ! face_got)
        {
            face_got = true;
            world.mline = 1309;
            face_download();
            world.mline = 1310;
        }
      }

      /// <summary>
      /// Every bag first checks its fuse, burning and face; only NPCs then tick bmode and run the
      /// behaviour switch.
      /// </summary>
      public void tick(float elap)
      {
        world.mline = 301;
        
        if(timer_at > 0 && timer_at < age_ticks())
        {
            world.mline = 1301;
            timer_bang();
            world.mline = 1302;
        }
        
        world.mline = 1303;
        burning();
        world.mline = 1304;
        face_step();
        world.mline = 1305;
        if(!isnpc)
        {
            world.mline = 302;
            return;
        }
        world.mline = 303;
        if(bmode != null)
            bmode.tick(elap);
        switch(behaviour)
        {
            // Picks a slow target up to 10 units (from -10 to 9) from meander_origin on X and Z
            // every 5 seconds, so the bag wanders around where meander began.
            case "meander":
            Loger.log("meander event for this bag {0}",vname);
            meander_time += elap;   
            if(meander_time > 5.0f)
            {
                Random r = new Random();
                Vector3 target = new Vector3(meander_origin);
                target.X += r.Next(-10,10);
                target.Z += r.Next(-10,10);
                set_target_slow(new Vec3(target),"behaviour_Follow");
                follow_speed = 0.5f;
                meander_time = 0;
            }
            break;
            case "follow_slow":
            {
                behaviour_follow();
            }
            break;
            case "watch":
            Loger.log("behaviour: watch occuring");
                send_look_at(false);
            break;
            // Walks to the nearest player. Within 4 units it pops one queued line, broadcasts it
            // nearby, stops by targeting its own position, turns to face the player, sends itself,
            // and runs the line's callback.
            case "talk":
            {
                world.mline = 304;
                behaviour_follow();
                follow_speed = 2.0f;
                follow_max = 28.0f;
                Player p = world.find_nearest_player(motion.at);
                if(p != null)
                {
                    if(p.motion.distance(motion) < 4.0f)
                    {
                        Talkentry tosay = tosay_pop();
                        
                        if(tosay != null)
                        {
                            Loger.log("behaviour, saying somethign and using cb function {0}",tosay.tosay);
                            world.send_event_near(motion.at,new EventBag(EventID.ScrollText,tosay.tosay));
                            set_target(new Vec3(motion.at),"wait");
                            send_look_at(true);
                            if(tosay.cb != null)
                                tosay.cb();
                            
                            
                        }
                    }
                }
            }
            
            break;
            case "follow":
            {
                world.mline = 306;
                behaviour_follow();
                follow_speed = 2.0f;
                follow_max = 200.0f;
            }
            break;
            case "fill":
                if(mfill != null)
                    mfill.tick(elap);
            break;
            case "build":
                if(mbuild != null)
                    mbuild.tick(elap);
            break;
            // Re-targets its own position each tick, so it stays put.
            case "wait":
            {
                set_target(new Vec3(motion.at),"wait");
            }
            break;
        }
        world.mline = 309;
      }
      /// <summary>
      /// Turns the head toward the nearest player by yaw around the vertical axis. Example: the
      /// player 1 unit along +X gives Atan2(1,0) = π/2. The bag is sent only when andsendit is
      /// true.
      /// </summary>
      void send_look_at(bool andsendit)
      {
        Player p = world.find_nearest_player(motion.at);
        if(p != null)
        {
            Vector3 d = p.motion.at - this.motion.at;
            //  Hand rule   
            // yaw = atan(dy/dx)   And pitch = atan(dz,sqrt( dx*dx + dy*dy )).
            headangle = (float)Math.Atan2(d.X,d.Z);
            
            if(andsendit)
                world.send_bag(null,this,"watch mode");
        }
      }
      /// <summary>
      /// bmode always hears about the placement. A story bound by a "place" event fires once, when
      /// the block matches or place_blockid is 0, which matches any block; clearing place_story
      /// then stops it from firing again. Only NPCs in fill or build mode pass the block on
      /// further.
      /// </summary>
      public void place_block(Player p,Vector3i at,Blockid bid,int dir)
      {
        if(bmode != null)
            bmode.place(p,at,bid);
        if(place.type == "place" && place.place_story != null && world.stories != null)
        {
            if(bid == place.place_blockid || place.place_blockid == 0)
            {
                Loger.log("Callback to a story for this block");
                balls.server.Story ss = world.stories.find(place.place_story);
                if(ss != null)
                {
                    ss.place_block(p,at,bid,dir);
                    ss.place_event(p,place.place_action);
                    place.place_story = null;
                }
            }
        }
        if(!isnpc)
            return;
            if(behaviour == "fill")
                mfill.place(at,bid);
            else if(behaviour == "build")
                mbuild.place(at,bid,dir);
            else
            Loger.log("Wrong behaviour for place_block event {0}",behaviour);
      }
      
      
      /// <summary>
      /// Keeps the bag and its Toy on the same Motion object, which follow_route and apply depend
      /// on.
      /// </summary>
      public void set_motion(Motion m)
      {
        toy.motion = motion = m;
      }
      /// <summary>
      /// Builds the Toy for a name; "player" gets null, and unknown names throw. The grenade also
      /// arms the bag: it expires 8 s after world time now and bangs once its age passes 5.
      /// </summary>
      static Toy visual(string name,int n,Motion m, bool invisible,Bag bag)
      {
        if(name == "ball")
            return(new TBall(1.0f,1.0f,15,m,invisible, bag,"blocks/ball.png"));
        if(name == "wolf")
            return(new Wolf(1.0f,m,invisible, bag));
        if(name == "person")
            return(new Person(1.0f,m,invisible, bag));
        if(name == "player")
            return(null);
        if(name == "grenade")
        {
            Toy x = new TMissile(0.2f,0.2f,13,m,invisible, bag,"blocks/grenade.png");// this will be "grenade".
            bag.expires = bag.world.time_seconds()+8;
            x.ismissile = false;
            x.istick = true;
            x.motion_bounce = 0.3f;
            bag.timer_at = 5.0f;
            return(x);
        }
        if(name == "fireball")
        {
            Toy x = new TFire(m,invisible, bag);
            x.motion_bounce = 0.1f;
            return(x);
        }
        if(name == "guidewraith")
        {
            Toy x = new TGuide(0.4f,0.3f,8,m,invisible, bag,"blocks/guidewraith.png");
            x.momentum = 0.25f; 
			x.damage = 0.0f;
            x.motion.gravity = 0.01f;
            x.motion_bounce = 0.1f;
            return(x);
        }
        if(name == "rockball")
        {
            Toy x = new TMissile(0.4f,0.3f,8,m,invisible, bag,"blocks/rockball.png");
            x.momentum = 0.25f; // i've tried 1  & it kind of works. Think 0.5 works better.
			x.damage = 2.0f;
            x.vanish_impact = true;
            return(x);
        }
        if(name == "lurker")
        {
            return(new Person(1.0f,m,invisible, bag));
        }
        if(name == "lavaman")
        {
            return(new Lavaman(1.0f,m,invisible, bag));
        }
        if(name == "gateman")
        {
            return(new Gateman(1.0f,m,invisible, bag));
        }
        if(name == "icequeen")
        {
            return(new Icequeen(1.0f,m,invisible, bag));
        }
        if(name == "screamer")
        {
            return(new Screamer(1.0f,m,invisible, bag));
        }
        if(name == "shadowman")
        {
            return(new Shadowman(1.0f,m,invisible, bag));
        }
        if(name == "throwman")
        {
            return(new Throwman(1.0f,m,invisible, bag));
        }
        if(name == "balloon")
        {
            return(new Balloon(1.0f,m,invisible, bag));
        }
        if(name == "duckbot")
        {
            return(new Duck(1.0f,m,invisible, bag));
        }
        if(name == "alienbot")
        {
            return(new Alienbot(1.0f,m,invisible, bag));
        }
        if(name == "blackhole")
        {
            return(new Blackhole(1.0f,m,invisible, bag));
        }
        if(name == "springray")
        {
            return(new Springray(1.0f,m,invisible, bag));
        }
        if(name == "clonebot")
        {
            return(new Clonebot(1.0f,m,invisible, bag));
        }
        if(name == "fishbot")
        {
            return(new Fishbot(1.0f,m,invisible, bag));
        }
        if(name == "bubble")
        {
            return(new TBubble(1.0f,1.0f,15,m,invisible, bag));
        }
        if(name == "dragon")
        {
            return(new Dragon(1.0f,m,invisible, bag));
        }
        if(name.StartsWith("block_"))
        {
            return(new TBlock(0.3f,m,name,invisible,bag));
        }
        Loger.log("Visual failed, unknown name {0}",name);
            throw new Exception(string.Format("bad name ({0})",name));
      }
      
    /// <summary>
    /// Used by the JSON deserializer; world and toy are attached afterwards by FromString.
    /// </summary>
    public Bag()
    {
        nstack = 1;
    }
    /// <summary>
    /// Does nothing unless an "ondeath" story event was set.
    /// </summary>
    public void ondeath()
    {
        Loger.log("bag: ondeath() called for this bag {0}",vname);
        if(story_ondeath != null)
            world.stories.ondeath(this);
    }

    /// <summary>
    /// Merges a server snapshot into this existing bag. The local player's own bag takes motion
    /// through apply_me_not and others through apply_client, and toy.motion is reattached
    /// afterwards. bflags is copied whole after deleted and animate_death, so it decides every flag
    /// bit.
    /// </summary>
    public void apply(Bag m)
    {
        uid = m.uid;
        motion.apply_misc(m.motion);
        if(!world.isserver && this== Reality.me)
        {
            // should be a copy of server except for at,speed (which is ignored). and head_angle (which is ignored if unmoving)
           if(m.isplayer)Loger.log("apply_me_not being used");
            motion.apply_me_not(m.motion);
        }
        else
        {
            if(m.isplayer)Loger.log("apply_client being used");
            motion.apply_client(m.motion);
        }
        toy.motion = motion;
        tpassed = m.tpassed;
        nstack = m.nstack;
        fface = m.fface;
        sskin = m.sskin;
        deleted = m.deleted;
        animate_death = m.animate_death;
        target = m.target;
        route_path = m.route_path;
        route_upto = m.route_upto;
        toymode = m.toymode;
        headangle = m.headangle;
        bflags = m.bflags;
        item = m.item;
        npcname = m.npcname;
        place.copy(m.place);
        npcmenu = m.npcmenu;
        behaviour = m.behaviour;
    }
    /// <summary>
    /// Must read slots in exactly set_mval's order; ints come back through float casts. Does
    /// nothing when no array was received.
    /// </summary>
    public void get_mval()
    {
       if(mval == null)
         return;
       int i = 0;
        life_left = (int)mval[i++];
        route_upto = (int)mval[i++];
        nstack = (int)mval[i++];
        expires = (mval[i++]);
        created = mval[i++];
        created_tick = mval[i++];
        timer_at = mval[i++];
        shield = mval[i++];
        health = mval[i++];
        follow_max = mval[i++];
        follow_speed = mval[i++];
        headangle = mval[i++];
        tpassed = mval[i++];
    }
    /// <summary>
    /// Refreshes the array from the live fields; ToString calls this just before serializing.
    /// </summary>
    public void set_mval()
    {
        mval = new float[13];
        int i = 0;
        mval[i++] = life_left;
        mval[i++] = route_upto;
        mval[i++] = nstack;
        mval[i++] = expires;
        mval[i++] = created;
        mval[i++] = created_tick;
        mval[i++] = timer_at;
        mval[i++] = shield;
        mval[i++] = health;
        mval[i++] = follow_max;
        mval[i++] = follow_speed;
        mval[i++] = headangle;
        mval[i++] = tpassed;
    }
    
    
    /// <summary>
    /// A NaN speed refuses to serialize, while a NaN uspeed is only logged.
    /// </summary>
    public override string ToString()
    {
        if(float.IsNaN(motion.speed_x))
            throw new Exception("Sending bag with invalid 'x' speed");
        if(float.IsNaN(motion.uspeed.X))
            Loger.log("Sending bag with invalid 'x' uspeed");
        set_mval();
        
        if(vname.Length == 0)
            throw new Exception("bag tostring with no name");
            
        return(Newtonsoft.Json.JsonConvert.SerializeObject(this));
    }
    /// <summary>
    /// Returns null for a null result or for a player, which has no Toy. get_mval runs before
    /// visual so the Toy sees restored values; the world must be passed in since it is not in the
    /// JSON.
    /// </summary>
    public static Bag FromString(string s,bool visible,balls.server.World world)
    {
        Bag ret =  Newtonsoft.Json.JsonConvert.DeserializeObject<Bag>(s);
        if(ret == null)
            return(null);
        
        if(float.IsNaN(ret.motion.uspeed.X))
            throw new Exception("fromstring failed for ustring");
        
        if(ret.vname.Length == 0)
        {
            Loger.log("Create from {0}",s);
            throw new Exception("bag creation with no name from");
        }
            
        ret.world = world;
        ret.get_mval();
        bool hostile = ret.ishostile; // since the ishostile may have been set by the deserialiser, but probably not.
        
        ret.toy = Bag.visual(ret.vname,ret.nstack,ret.motion,!visible,ret);
        if(ret.toy == null) // probably a player.
            return(null);
        ret.toy.bag = ret;
        ret.toy.invisible = ! visible;
        ret.ishostile = hostile;
        
        if(float.IsNaN(ret.motion.speed_x))
            throw new Exception("bag fromstring with bad speed");
        return(ret);
    }
}//end class bag
}//end namespace
