/*
 * Toy subclasses for short-lived world objects: floating blocks, missiles, a guided missile,
 * balls, bubbles, particles, flashes, fire and falling bodies. Each constructor sets size and
 * collision fields on the Toy base and, in most cases only when visible, builds a mesh into body.
 * Each domotion override moves its object forward by elap seconds. Several classes set bag.expires
 * to five seconds after the world clock, and all bubbles share one static wind state.
 */
using System;

using OpenTK;
using balls;
using btale;
using System.IO;
using Ionic.Zip;
using OpenTK.Input;
using JalranoLib;
using Newtonsoft.Json;
using balls.server;
using balls.world;

namespace balls
{
	/// <summary>
	/// A floating block whose name is "block_" followed by a block name.
	/// </summary>
	public class TBlock : Toy
	{
		public TBlock(float size,Motion m,string name,bool invisible,Bag bag) : 
			base("tblock",m,invisible, bag.world,bag)
		{
			this.isfloating=true;
			this.yoffset=0.25f;
			collision_human = false;
			// A server may only create invisible blocks.
			if (world.isserver && !invisible)
				throw new Exception("server and visible not valid");
			if (!name.StartsWith("block_"))
				throw new Exception("bad name for block");
			if (name.StartsWith("block_block_"))
				throw new Exception("bad name for block");

			// The radius is half the edge length; size 0.5 gives radius 0.25.
			hradius = radius = size / 2;
			tsize = new Vector3 (size,size,size);
			if (invisible)
				return;
			// Drops the six-character "block_" prefix, so "block_stone" looks up "stone".
			string s=name.Substring(6);
			Blockid bid=Blockdb.findname(s);
			// An unknown name other than air switches the icon name to "resurrection", while bid
			// keeps whatever findname returned.
			if (s.ToLower() != "air" && bid==0)
			{
				Loger.log("Creating floating block failed, bad name {0}",s);
				s="resurrection";
			}
			string fimg=string.Format("blocks/icon_{0}.png",s);
			var ttex = Blockdb.texture(bid);

			Loger.log("create tblock for name={0} using bid={1} {2}",name,bid,fimg);
			// If an icon image exists, in either the home folder or the base folder, it replaces
			// the block texture.
			if (File.Exists (Util.map_file(fimg)))
			{
				Loger.log("YES WE FOUND THE ICON tblock for name={0} using bid={1} {2}",name,bid,fimg);
				ttex = Mtexture.findadd(fimg);
			}

			// Names containing "coin" get a flat box one eighth as tall. With size 1 the box is 1
			// by 0.125 by 1, offset by (-0.5,-0.0625,-0.5) so it is centred on the position.
			if (s.ToLower().Contains("coin"))
			{
				body.add_box(size,size/8.0f,size, ttex,new DayLight(1,1)); // top
				body.offset = new Vector3(-size/2,-size/8.0f/2,-size/2);
				return;
			}
				
			body.add_box(size,size,size, ttex,new DayLight(1,1));
			body.offset = new Vector3(-size/2,-size/2,-size/2);
		}
	}

	public class TMissile : Toy
	{
		public TMissile(float width,float height,int n,Motion m,bool invisible,Bag bag,string mtex) :
		base("tball",m,invisible,bag.world,bag)
		{
			// Lives for five seconds of world time.
			bag.expires = bag.world.time_seconds() + 5;
			this.hradius = this.radius = height;
			this.collision_human = false;
			motion_bounce = 0.9f;
			momentum = 0.01f;
			ismissile = true;
			yoffset = radius;

			if (invisible)
				return;
			body.add_ball(width,height,n,drawnlight,Mtexture.findadd(mtex),Matrix4.Identity);
		}

		public override void domotion (float elap,string whence)
		{
			ball_motion(elap);
		}
	}

	public class TGuide : Toy
	{
		public TGuide(float width,float height,int n,Motion m,bool invisible,Bag bag,string mtex) :
		base("tball",m,invisible,bag.world,bag)
		{
			bag.expires = bag.world.time_seconds() + 5;
			this.hradius = this.radius = height;
			motion_bounce = 0.9f;
			momentum = 0.01f;
			ismissile = true;
			yoffset = radius;

			if (invisible)
				return;
			body.add_ball(width,height,n,drawnlight,Mtexture.findadd(mtex),Matrix4.Identity);
		}

		public override void domotion (float elap,string whence)
		{
			// Points from the current position toward bag.target.
			var wantdir = (bag.target.vector3() - motion.at);
			// Speed moves 5% of the way toward uspeed as it stands before this call's set_uspeed.
			// A change of direction therefore takes effect over many steps.
			motion.speed = motion.uspeed * 0.05f + motion.speed * 0.95f;
			wantdir.Normalize();
			// The wanted speed is nine units along the unit direction.
			motion.set_uspeed(wantdir * 9);
			ball_motion(elap);
		}
	}

	/// <summary>
	/// Like TMissile, but with no expiry and no momentum setting.
	/// </summary>
	public class TBall : Toy
	{
		public TBall(float width,float height,int n,Motion m,bool invisible,Bag bag,string mtex) :
		base("tball",m,invisible,bag.world,bag)
		{
			this.hradius = this.radius = height;
			this.collision_human = false;
			motion_bounce = 0.9f;
			ismissile = true;
			yoffset = radius;

			if (invisible)
				return;
			body.add_ball(width,height,n,drawnlight,Mtexture.findadd(mtex),Matrix4.Identity);
		}

		public override void domotion (float elap,string whence)
		{
			ball_motion(elap);
		}
	}

	public class TBubble : Toy
	{
		float wantedsize = 1;
		public TBubble(float width,float height,int n,Motion m,bool invisible,Bag bag) :
		base("bubble",m,invisible,bag.world,bag)
		{
			// Starts with 0.1 health.
			bag.health = 0.1f;
			if (Toy.rand == null)
				Toy.rand = new Random();

			istranslucent = true;
			// The target size is between 0.2 and width+0.2 (for width 1, 0.2 to about 1.2), and
			// the bubble starts from radius 0.1.
			this.wantedsize = width * (float)rand.Next(1000) / 1000.0f  + 0.2f;
			// Lifetime is between 5 and about 15 seconds.
			this.life = 5 + 10 * (float)rand.Next(1000)/1000.0f;		
			this.radius = 0.1f;
			// Gravity is between -0.3 and about 0.7. bubble_motion subtracts it, so negative
			// values make the bubble rise.
			motion.gravity = -0.3f + (float)(rand.Next(1000)/1000.0);

			if (invisible)
				return;
			redraw();
		}


		public override void redraw ()
		{
			body.add_init (drawnlight);
			body.add_ball(radius,radius,15,drawnlight,Mtexture.findadd("blocks/bubble_top.png"),Matrix4.Identity);
		}
			
		/// <summary>
		/// The wind fields are static, so every bubble feels the same wind.
		/// </summary>
		static float windx=1;
		static float windz=1;
		static float windy=0.01f;
		static float windlen=1; // multiple wind x
		static float winddir; //direction we are trying to blow at
		/// <summary>
		/// Starts at DateTime's minimum value, so the first bubble_motion call picks a new wind at
		/// once.
		/// </summary>
		static DateTime wtime;
		double age=0;
		double life=0;

		public override void domotion(float elap,string whence)
		{
			age += elap;
			// Once age passes life the bubble is killed, but this call still finishes its growth
			// and motion step.
			if (age > life)
				kill(false);

			if (wantedsize > radius)
			{
				// Grows 5% per call and redraws each time, e.g. 0.1, 0.105, 0.110 and so on, until
				// it reaches wantedsize.
				this.hradius = this.radius = radius * 1.05f;
				this.redraw();
			}
			bubble_motion(motion,elap,radius,this);
		}
		public static void bubble_motion(Motion motion,float elap,float radius,Toy atoy)
		{
			TimeSpan ts = DateTime.UtcNow.Subtract(wtime);
			if (ts.TotalSeconds > 4)
			{
				// Every four seconds the direction drifts by -0.3 to about +0.37 radians and wraps
				// within one turn. The strength and vertical push are rolled again: windlen 0.2 to
				// 2.2, windy -0.02 to +0.02.
				winddir += -0.3f + rand.Next(2000) / 3000.0f;
				winddir = winddir % (float)(Math.PI * 2);
				windlen = (float)rand.Next(2000) / 1000f + 0.2f;
				wtime = DateTime.UtcNow;
				windy = -0.02f + rand.Next (4000) / 100000f;
				Loger.log("new wind {0}",winddir);
			}

			windx = (float)Math.Sin(winddir);
			windz = (float)Math.Cos(winddir);

			// Horizontal speed keeps 99% each call, then the wind adds windlen times elap along
			// (sin, cos) of winddir.
			float floaty = 0.99f;

			motion.speed_y += -motion.gravity * elap + windy*elap;
			motion.speed_x = motion.speed_x * floaty + windx * elap * (windlen);
			motion.speed_z = motion.speed_z * floaty + windz * elap * (windlen);
			var step = Vector3.Multiply(motion.speed , elap);
			motion.at += step;

			float groundy = atoy.groundf ();
			float gap = motion.at.Y - groundy - radius;
			// Below ground level plus radius, the bubble is lifted back by the overlap and its
			// vertical speed is reversed at 80%.
			if (gap < 0.0f)
			{
				// bounce it up
				motion.speed_y = -motion.speed_y * 0.8f;
				motion.at_addy (-gap);
			}
		}

		public override void explode()
		{
			Reality.sound3.play("sounds/bubble_burst.wav",motion.at);
		}
	}
		

	public class TParticle : Toy
	{
		public TParticle(Motion m,bool invisible, balls.server.World world) : 
		base("tparticle",m,invisible,world,null)
		{
			body.add_flower(0.1f,new DayLight(1,1),Mtexture.findadd ("blocks/magicdust.png"));
			this.hradius=this.radius = 0.1f;
		}

		public override void domotion(float elap,string whence)
		{
			float floaty = 0.99f;
			// Falls under gravity while horizontal speed keeps 99% per call. move then applies the
			// step.
			motion.speed_y -= motion.gravity * elap;
			motion.speed_x = motion.speed_x * floaty;
			motion.speed_z = motion.speed_z * floaty;
			var step = Vector3.Multiply(motion.speed , elap);
			move (step);
		}
	}

	public class TFlash : Toy
	{
		public TFlash(Motion m,bool invisible, balls.server.World world) : 
		base("tflash",m,invisible,world,null)
		{
			body.add_flower(1.6f,new DayLight(1,1),Mtexture.findadd ("blocks/flash.png"));
			this.hradius=this.radius = 0.8f;
			particle_life = 0.4f;
			// Shifts the start point back by the 0.8 radius on each axis.
			m.at_add(-radius,-radius,-radius,"toy bounce");
		}

		public override void domotion(float elap,string whence)
		{
			float floaty = 0.99f;
			motion.speed_y -= motion.gravity * elap;
			motion.speed_x = motion.speed_x * floaty;
			motion.speed_z = motion.speed_z * floaty;
			var step = Vector3.Multiply(motion.speed , elap);
			move (step);
		}
	}
		
	public class TFire : Toy
	{
		public TFire(Motion m,bool invisible,Bag bag) : 
		base("tfire",m,invisible,bag.world,bag)
		{
			this.ismissile = true;
			this.isfire = true; // to test for it in fire test
			body.add_flower(0.5f,new DayLight(0.5f,0.5f),Mtexture.findadd ("blocks/flame1.png"));
			this.hradius=this.radius = 0.1f;
			momentum = 0.2f;
			bag.expires = bag.world.time_seconds() + 5;
		}

		/// <summary>
		/// Moves in a straight line at constant speed, with no gravity or drag.
		/// </summary>
		public override void domotion(float elap,string whence)
		{
			var step = OpenTK.Vector3.Multiply(motion.speed , elap);
			move (step);
		}
	}

	public class TDead : Toy
	{
		public TDead(string modelfile,string texture,Motion m,balls.server.World world,float scale) : 
		base("tparticle",m,false,world,null)
		{
			// Tips over about the x axis.
			body.axis2 = new Vector3(1, 0, 0);
			this.hradius=this.radius = 0.1f;
			created = DateTime.UtcNow.AddSeconds (6);
			// spin is static, so each new TDead sets the turn rate for all of them, between about
			// -0.0025 and +0.0025 per call.
			spin = (float)((rand.Next(100)/100.0 - 0.5)*0.005);
		}
		static float spin = 0;

		public override void domotion(float elap,string whence)
		{
			// The ground height below the body.
			var ground = groundf();

			var gap = motion.at.Y - ground;
			float floaty = 0.98f;
			float dtarget = (float)(Math.PI / 2);
			// Tilts 0.03 per call until it passes a quarter turn (π/2).
			if (body.angle2 < dtarget)
				body.angle2 += 0.03f;
			motion.speed_y -= motion.gravity * elap;
			motion.speed_x = motion.speed_x * floaty;
			motion.speed_z = motion.speed_z * floaty;
			var step = OpenTK.Vector3.Multiply(motion.speed , elap);
			body.angle += spin;
			// A step that would take it below the ground is cut short so it lands exactly on the
			// ground, and its fall stops.
			if (gap + step.Y <= 0)
			{
				step.Y = -gap;
				motion.speed_y=0;
			}
			move (step);
		}
	}

}
