/*
 * JSON message types for server replies, a registry of named timing counters, and a three-float
 * vector that serializes as a single "v" array. Jresponse and Sresponse convert to and from JSON
 * with Json.NET through ToString and FromString. Each Gtime is timed by pairing start with end,
 * and the constructor already calls start. showall logs every registered timer, sorted by total
 * time.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
namespace balls
{
	public class Jresponse
	{
		public Jresponse()
		{
		}
		public Jresponse(bool result,string info,string token,string data,string hubs,int score)
		{
			this.info = info;
			this.result = result;
			this.token = token;
			this.data = data;
			this.hubs = hubs;
			// plan is set to empty; the other fields come from the arguments.
			this.plan = "";
			this.score = score;
		}
		public string info;
		public bool result;
		public string token;
		public string data;
		public string hubs;
		public string plan;
		public int score;

		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}
		public static Jresponse FromString(string s)
		{
			return  JsonConvert.DeserializeObject<Jresponse>(s);
		}
	}
	public class Sresponse
	{
		public Sresponse()
		{
		}
		public Sresponse(bool result,string info,string host,string data)
		{
			this.info = info;
			this.result = result;
			this.data = data;
			this.host = host;
		}

		public string info;
		public bool result;
		public string host;
		public string data;
		/// <summary>
		/// The argument constructor leaves isgame false.
		/// </summary>
		public bool isgame;

		public override string ToString()
		{
			return JsonConvert.SerializeObject (this);
		}
		public static Sresponse FromString(string s)
		{
			return  JsonConvert.DeserializeObject<Sresponse>(s);
		}
	}

	public class Gtime : IComparable<Gtime>
	{
		/// <summary>
		/// Shared by all threads, and locked in the constructor, sort and showall.
		/// </summary>
		static List<Gtime> all = new List<Gtime>();
		string name;
		DateTime begin;
		public float totms; // ms
		public float worst; // worst
		int n;
		public Gtime(string name)
		{
			this.name = name;
			this.start ();
			if (all == null)
				all = new List<Gtime>();
			lock (all)
			{
				// Only the first timer with a given name is registered. A later timer with the
				// same name still measures time but never appears in showall.
				foreach (var a in all)
					if (a.name == name)
						return;
				all.Add (this);
			}
		}

		public int CompareTo(Gtime other)
		{
			// The difference in totals is cast to int, so timers less than a millisecond apart
			// compare equal. sort orders them ascending.
			return (int)(this.totms - other.totms);
		}

		public void start()
		{
			this.begin =DateTime.UtcNow;
		}
		public void end()
		{
			var ts=DateTime.UtcNow.Subtract(begin);
			// Adds the interval to totms. Intervals over 16 ms on the main thread are also logged
			// as slow.
			totms += (float)(ts.TotalMilliseconds);
			// alert for slow items
			if (Reality.mainthreadid == Thread.CurrentThread.ManagedThreadId && ts.TotalMilliseconds > 16)
				Loger.log ("Slow event {0} msec={1} totmsec={2} ", name, ts.TotalMilliseconds, totms);
			if (ts.TotalMilliseconds > worst)
				worst = (float)ts.TotalMilliseconds;
			n++;
		}
		public static void sort()
		{
			lock(all)
			{
				all.Sort ();
			}
		}
		public static void showall()
		{
			sort ();
			lock (all)
			{
				// The average shown is totms/n. A timer that was never ended shows 0/0, which is
				// NaN.
				foreach (var a in all)
					Loger.log ("Gtime: {0} n={1} elap={2} {3:F03} worst={4} ", a.name, a.n,a.totms,(double)a.totms/(double)a.n,a.worst );
			}
		}
		public string results()
		{
			return String.Format ("Timer: {0} {1} {2} worst={3}", name, totms, n, worst);
		}
	}

	//********************** Vec3 *************************************	
	public class Vec3
	{
		public Vec3()
		{
		}
		public Vec3(float x,float y,float z)
		{
			v[0] = x;
			v[1] = y;
			v[2] = z;
		}
		public Vec3(Vector3i vec)
		{
			v [0] = vec.X;
			v [1] = vec.Y;
			v [2] = vec.Z;
		}
		public string tojson()
		{
			// At most two decimals, in invariant culture: (1.234, 2, 0.5) becomes
			// {"v":[1.23,2,0.5]}.
			return string.Format (System.Globalization.CultureInfo.InvariantCulture, "{{\"v\":[{0:0.##},{1:0.##},{2:0.##}]}}",v[0],v[1],v[2]);
		}
		public static Vec3 fromjson(string s)
		{
			return  JsonConvert.DeserializeObject<Vec3>(s);
		}
		public Vec3(OpenTK.Vector3 vec)
		{
			v [0] = vec.X;
			v [1] = vec.Y;
			v [2] = vec.Z;
		}
		public Vec3(Vec3 vec)
		{
			v [0] = vec.v[0];
			v [1] = vec.v[1];
			v [2] = vec.v[2];
		}
		public float[] v = new float[3];

		/// <summary>
		/// X, Y and Z are views onto v and are left out of the JSON, so only the array is written
		/// and read back.
		/// </summary>
		[JsonIgnore]
		public float X
		{
			get { return v [0];}
			set{ v[0] = value;}
		}
		[JsonIgnore]
		public float Y
		{
			get { return v [1];}
			set{ v[1] = value;}
		}
		[JsonIgnore]
		public float Z
		{
			get { return v [2];}
			set{ v[2] = value;}
		}
		public OpenTK.Vector3 vector3()
		{
			return new OpenTK.Vector3 (v [0], v [1], v [2]);
		}
		public override string ToString()
		{
			// Uses the current culture, unlike tojson.
			return string.Format ("({0},{1},{2})", v [0], v [1], v [2]);
		}
	}
}
