/*
 * Moves a world between its local slot directory and cloud blob storage, reports slot status to a
 * web service, and defines the settings, access and on-disk records of a world. Cloud keeps the
 * current owner/slot string in a static field that assigned, old_ownerslot or save_ownerslot set
 * and that do_upload, release_server and get_owner read later. assigned either builds
 * WorldSettings from JSON it is given or downloads and unzips a blob and reads them from the
 * extracted world.dat, then passes them to World.makeonly. WorldDisk snapshots a World's time,
 * settings, acl, safemode and a flattened usedplaces grid and writes them as JSON through a
 * temporary file. upload_asuser waits on static flags that its WebClient callbacks set, so all
 * such calls share one set of flags.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Specialized;
using Json = Newtonsoft.Json;
using Newtonsoft.Json;

using System.Web;

namespace balls.server
{
	
	public class Cloud
	{
		// the following routines handle talking to azure from the server 
		// usually its from a different thread
		static string g_ownerslot;
		
		/// <summary>
		/// The result comes from whichever of old_ownerslot, save_ownerslot or assigned last set
		/// g_ownerslot.
		/// </summary>
		public static string get_owner()
		{
			string o,s;
			Azure.split(g_ownerslot,out o,out s);
			return o;
		}
		
		/// <summary>
		/// A missing file returns an empty string and leaves g_ownerslot as it was; otherwise the
		/// file contents become the cached owner/slot.
		/// </summary>
		public static string old_ownerslot()
		{
			string path=Reality.path("ownerslot.dat");
			if(!File.Exists(path)) return "";
			
			string data=File.ReadAllText(path);
			g_ownerslot=data;
			return data;
		}
		
		public static void save_ownerslot(string ownerslot)
		{
			// The memory copy and the file are updated together, so get_owner and a later
			// old_ownerslot agree.
			string path=Reality.path("ownerslot.dat");
			g_ownerslot=ownerslot;
			File.WriteAllText(path,ownerslot);
			
		}
		
		public static void remove_ownerslot()
		{
			// Only the file is removed; g_ownerslot keeps its value, so do_upload can still use it
			// afterwards.
			string path=Reality.path("ownerslot.dat");

			if(File.Exists(path)) {
				File.Delete(path);
			}
			
		}
		
		// pull down a world from azure using owner/slot
		public static bool assigned(string ownerslot,string data,bool docreate, out string reason)
		{
			

			// Returns false as soon as the blob download or the unzip fails, with reason taken
			// from that call.
			Loger.log("cloud: fetching world {0}",ownerslot);
			
			string dest=World.pathslot("");
			// The old slot directory is wiped so files from an earlier world don't mix with the
			// new one; a failed delete is only logged and loading goes on.
			if(Directory.Exists(dest)) {
				Loger.log("cloud: Deleting old data from:... {0}",dest);
				try { Directory.Delete(dest,true); }
				catch(Exception ex) {
					Loger.log("Failed to remove old directory, is chrisp looking at a file? {0} {1}",dest,ex.Message);
				}
			}
			
			// Set before the steps so success returns this text; failing calls overwrite it
			// through their own out parameter.
			reason="all good";
			g_ownerslot=ownerslot;
			
			// ok known world, pull down using id
			WorldSettings ws=null;
			// In create mode the settings come only from the caller's JSON, nothing is downloaded,
			// and fsize stays 0 in the status report.
			if(docreate) {
				Loger.log("using provide wset data {0}",data);
				ws=WorldSettings.fromjson(data);
			}
			
			string fname=Reality.path("downloading.zip");
			long fsize=0;
			Loger.log("Destination will be {0}",dest);
			// Download path: blob to downloading.zip, unzip into the slot directory, then read
			// networld/world.dat to recover the settings. start_progress names each stage.
			if(!docreate) {
				Reality.start_progress="Downloading";

				if(!(Azure.get_blob(ownerslot,fname,out reason))) return false;
				
				Reality.start_progress="Unzipping";
				Loger.log("cloud:unzipping world {0} {1} {2}",ownerslot,fname,JalranoLib.clib.file_size(fname) );
				if(!Util.unzip_blocks(fname,dest,out reason)) return false;
				fsize=JalranoLib.clib.file_size(fname);
	            
	            // go read the data just extracted..
				string fpath=System.IO.Path.Combine(dest,"networld","world.dat");
				Loger.log("Not create, so reading world settings from world {0}",fpath);
				string jdata=File.ReadAllText(fpath);
				var wdsk=WorldDisk.fromjson(jdata);
				ws=wdsk.wset;
				
			}
			
			// The result of the status report is ignored, so a failed report does not stop
			// activation.
			report_world_status(ownerslot,"downloaded",fsize);			
			
			Loger.log("cloud:Successfully fetched world {0}",ownerslot);
			Reality.start_progress="Activating";
			
			// ws holds either the supplied or the extracted settings, depending on docreate.
			World.makeonly(ws,"networld",true);
			
			Loger.log("cloud:World loaded and running {0}",ownerslot);
			return true;
		}
		
		// reality knows the owner slot, construct the path
		public static bool do_upload(out string reason)
		{
			// Uses the cached owner/slot, so one of the setters must have run first.
			return upload_world(g_ownerslot,out reason);
		}
		public static bool upload_world(string ownerslot,out string reason)
		{
			reason="all good";
			string fname=Reality.path("uploading.zip");
			
			Loger.log("cloud:uploading world {0}",ownerslot);
			string dest=World.pathslot("networld");
			// remove localfile if it exists
			Loger.log("Removing existing uploading.zip file");
			// An old zip is removed so zip_folder builds a fresh archive.
			if(File.Exists(fname)) File.Delete(fname);
			
			Loger.log("cloud: Zipping path {0}",dest);
			// Zips the networld directory of the slot; any failure returns false with zip_folder's
			// reason.
			if(!Util.zip_folder(fname,dest,"networld",out reason)) return false;
			
			Loger.log("cloud: Uploading zip file {0}",fname);
           
			if(!Azure.put_blob(ownerslot,fname,out reason)) return false;
			
			Loger.log("cloud: Successfully uploaded world {0} {1}",ownerslot,fname);
			
			// Status is only reported after the blob upload succeeded; the size is the zip's size
			// in bytes, scaled to kilobytes by report_world_status.
			report_world_status(ownerslot,"uploaded",JalranoLib.clib.file_size(fname));	
			
			// Deleting the file means a later old_ownerslot returns empty, so the uploaded world
			// is no longer treated as held locally.
			remove_ownerslot();
			return true;
		}
		
		public static bool release_server()
		{
			// Reports the slot as restarting with size 0 and clears the file without uploading
			// anything; the result is always true.
			report_world_status(g_ownerslot,"restarting",0);
			remove_ownerslot();
			return true;
		}
		
		// this is the chatServerOp button being pressed..
		public static bool upload_asuser(string zipfile,string user,string token,string name,string wset,out string reason)
		{
			WebClient client = new WebClient();
			reason="ok";
			
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("user",user);
            nvc.Add("token", token);
            nvc.Add("name", name);
            nvc.Add("settings", wset);
            // The user, token, name and settings travel in the query string of the upload request.
            client.QueryString=nvc;
            

            client.UploadFileCompleted += new UploadFileCompletedEventHandler(UploadFileCallback);
     		client.UploadProgressChanged+= new UploadProgressChangedEventHandler(UploadProgressCallback);
     		
     		// The shared static flags are reset before the async upload starts; UploadFileCallback
     		// sets them, and the loop below polls every 100 ms until updone is true.
     		updone=false;
     		upok=false;
     		Uri u=new Uri(string.Format("{0}user/cmd_upload.ashx",Reality.ROOTURL));
     		Loger.log("upload_asuser url {0}",u);
     		client.UploadFileAsync(u,zipfile);
     		// wait until done
     		while(!updone) { System.Threading.Thread.Sleep(100);}
     		
     		string reply=upreply;
     		Loger.log("Upload asuser response {0} uri {1}",reply,u.ToString());
     		// upok stays false when the completion callback caught an exception, and then reason
     		// is that exception's message.
     		if(!upok) {
     			reason=upreply;
     			return false;
     		}
     		// A reply that does not parse to an Sresponse gives false while reason still holds its
     		// initial value.
     		Sresponse sr=Sresponse.FromString(reply);
     		if(sr==null) {
     			return false;
     		}
     		reason=sr.info;
     		return sr.result;

		}
		
		static bool upok=false;
		static int lastprog=0;
		static string upreply;
		
		static void UploadProgressCallback(object sender,UploadProgressChangedEventArgs e )
		{
			int percent=e.ProgressPercentage;
			// Logs only when the percentage moves into a new band of three: with lastprog 7 (band
			// 2), 8 is silent and 9 (band 3) logs and stores 9.
			if(percent/3 != lastprog/3) {
				lastprog=percent;
				Reality.scroll_add_silent(string.Format("Progress {0}% {1}k",percent,(int)(e.BytesSent/1000)));
			}
		}
		
		static bool updone=false;
		
		static void UploadFileCallback(object sender, UploadFileCompletedEventArgs e)
		{
			try {
				// Reading e.Result throws when the upload failed or was cancelled, which routes
				// the error text into upreply instead.
				upreply=Encoding.UTF8.GetString(e.Result);
				upok=true;
			}
			catch(Exception ex) {
				Loger.log("Failed upload {0}",ex.Message);
				upreply=ex.Message;
			}

			// Set in both branches so the waiting loop in upload_asuser always ends once the
			// callback runs.
			updone=true;
		}

		
		
		static string urlencode(string s)
		{
			return HttpUtility.UrlEncode(s);
		}

		// tell outside world we are using this slot
		static bool report_world_status(string ownerslot,string status,long size)
		{
			string url;
			string owner,slot;
			Azure.split(ownerslot,out owner,out slot);
			
			// Size is sent in kilobytes by integer division: 5000 bytes becomes 4. The logged copy
			// masks the password.
			string fmt=Reality.ROOTURL+"/worlds/status.ashx?owner={0}&slot={1}&status={2}&pass={3}&size={4}";
			url=string.Format(fmt,
			owner,slot,status,Reality.ini.get("cloud_password"),size/1024);

			 System.Net.WebRequest objRequest = System.Net.WebRequest.Create(url);
			 System.IO.Stream	webStream;
			 Sresponse sr=null;
	
			 Loger.log("Sending URL: {0}",string.Format(fmt,owner,slot,status,"****",size/1024));
		   
			 try
			 {
				webStream = objRequest.GetResponse().GetResponseStream();
				
				// Open data stream for reading content
				StreamReader objResponseReader = new StreamReader(webStream);
				// Declare variables
				string strCurrDirLine = "";
				int l=0; //count lines
				// Every line is parsed and each overwrites sr, so the last line of the reply
				// decides the result.
				while (strCurrDirLine != null)
				{
					l++;
					strCurrDirLine = objResponseReader.ReadLine();
					if(strCurrDirLine!=null) {
						sr=Sresponse.FromString(strCurrDirLine);
					}
			
				}
			}
			catch {
				// Any request or read error counts as a failed report.
				return false;
			}
			if(sr==null) return false;
			return sr.result;

		}
		
		static Gresponse gresponse;
		
		/// <summary>
		/// Asks for the list of region "us"; a failed request leaves any earlier gresponse in
		/// place.
		/// </summary>
		public static void get_games()
		{
			// ask for published games and save it as a global here
			string region="us";
			string url=string.Format(Reality.ROOTURL+"/games/list.ashx?region={0}",
			                          region);
			Loger.log("get_games: fetching game list from server {0}",url);
			string reason;
			string response=balls.ui.Menus.url_response(url,out reason);
			if(response==null) {
				Loger.log("get_games: failed {0}",reason);
				return;
			}
			Loger.log("get_games: got good response {0}",response);
			gresponse=Gresponse.FromString(response);
		}
		
		public static string game_hostport(string gamename)
		{
			if(gresponse==null) {
				Loger.log("get_games: gresponse is null");
				return null;
			}
			// Matching is case-insensitive; a matching game with no servers keeps the search
			// going, and the first matching game with a server returns its first entry.
			lock(gresponse)
			foreach(var w in gresponse.list) {
				Loger.log("get_games: search {0} {1}",gamename,w.game);
				if(w.game.ToLower()==gamename.ToLower()) {
					if(w.servers.Count()>0) {
						Loger.log("get_games: found server {0}",w.servers[0]);
						return w.servers[0];
					}
					Loger.log("get_games: found game but no servers ");
				}
			}
			Loger.log("get_games: No matching game {0}",gamename);
			return null;
		}
		
		/// <summary>
		/// victim goes in as the user and murderer as the scorer; the logged URL masks the
		/// password.
		/// </summary>
		public static void player_score(string victim,string murderer,int points)
		{
			string reason;
			string fmt=Reality.ROOTURL+"user/score.ashx?user={0}&by={1}&pass={2}&points={3}";
			string url=string.Format(fmt,
			                          victim,murderer,
			                          Reality.ini.get("cloud_password"),
			                          points);
			Loger.log("player_score: sending {0}",string.Format(fmt,victim,murderer,"****",points));
			string response=balls.ui.Menus.url_response(url,out reason);
			if(response==null) {
				Loger.log("player_score: failed {0}",reason);
				return;
			}
			Loger.log("player_score: got good response {0}",response);
			Jresponse jr=Jresponse.FromString(response);
			Loger.log("player_score: Jresponse for player score {0}",jr.info);
		}
		
		public static void download_random(string owner,string nameonly) //called from Story.cuboid_load
		{
			string fn=Reality.path("cuboids/"+nameonly+".blk");
			// A cached file less than one day old is kept; an older one is deleted and downloaded
			// again.
			if(File.Exists(fn)) {
				DateTime tm=File.GetLastWriteTime(fn);
				TimeSpan ti=tm.age();
				if(ti.TotalDays<1) {
					Loger.log("download_random age is less than 1 day so keeping it");
					return;
				}
				Loger.log("Download_random age is {0} so getting a new one",tm.age());
			}
			WebDownload wc=new WebDownload();
			
			
			string url=string.Format("{0}/cube/cuboidfile.ashx?user={1}&random=true",
			                         Reality.ROOTURL,
			                         owner);
			
			// Ten-second timeout in milliseconds, applied through WebDownload.GetWebRequest.
			wc.Timeout=10000;
			Loger.log("downloading block file {0} {1}",url,fn);
			try {
				if(!Directory.Exists(fn.path_only()))
					Directory.CreateDirectory(fn.path_only());
				if(File.Exists(fn)) File.Delete(fn);
				wc.DownloadFile(url,fn);
			}
			catch(Exception ex) {
				Loger.log("Download failed {0} {1}",url,ex.Message);
			}
			Loger.log("Cuboid successfully downloaded {0}",fn);
		}
	}
	
	// this creates a timeout so we are not waiting forever
	public class WebDownload : WebClient
	{
	    /// <summary>
	    /// Milliseconds, copied onto each request WebClient creates; the parameterless constructor
	    /// uses 60000.
	    /// </summary>
	    public int Timeout { get; set; }
	
	    public WebDownload() : this(60000) {}
	
	    public WebDownload(int timeout)
	    {
	        this.Timeout = timeout;
	    }
	
	    protected override WebRequest GetWebRequest(Uri address)
	    {
	        var request = base.GetWebRequest(address);
	        if (request != null)
	        {
	            request.Timeout = this.Timeout;
	        }
	        return request;
	    }
	}

	/************************************* WORLD SETTINGS ***************************/
	/*
	 * 
	 * do not alter it except by adding new symbols
	 * 
	 * myset("name","blahblah");
	 * 
	 * name=blah
	 * story=bleh
	 * tutorial=false
	 * 
	 * 
	 */
	public class OneAcl
	{
		public string user;
		public int rights;
		// 0 no access..
		// 1 may play the game..
		// 2 may play + build/destroy blocks..
		// 3 may play + build/destroy as well as edit everything..
		// 4 may play + build/destroy as well as edit everything and invite users
		
	}
	public class WorldAcl {
		public List<OneAcl> list = new List<OneAcl>();
		/// <summary>
		/// Used only when guestmode is neither "play" nor "creative".
		/// </summary>
		public int def=1; // access for users not in the list
		/// <summary>
		/// Returned for the owner before any list lookup.
		/// </summary>
		public int owneracl=4;
		
		/// <summary>
		/// Updates the user's existing entry or appends a new one, so this method keeps one entry
		/// per user.
		/// </summary>
		public void set(string user,int val)
		{
			foreach(var a in list) {
				if(user==a.user) {
					a.rights=val;
					return;
				}
			}
			var b=new OneAcl();
			b.rights=val;
			b.user=user;
			list.Add(b);
		}
		
		
		/// <summary>
		/// Order: owner, then an explicit entry, then guest mode. A null mode counts as "play" (2),
		/// "creative" in any case gives 3, e.g. an unlisted user with "Creative" gets 3.
		/// </summary>
		public int getacl(string user,string owner,string guestmode)
		{
			if(owner==user) return owneracl;
			
			foreach(var v in list) {
				if(v.user==user) return v.rights;
			}
			
			if(guestmode==null) guestmode="play";
			if(guestmode.ToLower()=="play") return 2;
			if(guestmode.ToLower()=="creative") return 3;
			
			return def;
		}
		/// <summary>
		/// Threshold checks on the rights levels: 2 can build and destroy but is not creative, 3
		/// adds creative, 4 adds owner rights.
		/// </summary>
		public static bool can_destroy_blocks(int acl)
		{
			if(acl<2) return false;
			return true;
		}
		public static bool can_creative(int acl)
		{
			if(acl<3) return false;
			return true;
		}
		public static bool can_owner(int acl)
		{
			if(acl<4) return false;
			return true;
		}
	}
	
	public class WorldSettings
	{
		/// <summary>
		/// The properties are excluded from JSON; they read and write misc, so misc alone is
		/// serialized.
		/// </summary>
		[JsonIgnore]
		public string seed {get{return myget("seed");} set { myset("seed",value); } }
		[JsonIgnore]
		public bool iscreative {get{return myget_bool("iscreative");} set { myset_bool("iscreative",value); } }
		[JsonIgnore]
		public bool cancheat {get{return myget_bool("cancheat");} set { myset_bool("cancheat",value); } }
		[JsonIgnore]
		public bool ispeaceful {get{return myget_bool("ispeaceful");} set { myset_bool("ispeaceful",value); } }
		[JsonIgnore]
		public bool isflat {get{return myget_bool("isflat");} set { myset_bool("isflat",value); } }
		[JsonIgnore]
		public bool istutorial {get{return myget_bool("istutorial");} set { myset_bool("istutorial",value); } }
		[JsonIgnore]
		public string name {get{return myget("name");} set { myset("name",value); } }
		[JsonIgnore]
		public string story {get{return myget("story");} set { myset("story",value); } }
		
		/// <summary>
		/// Keys that myset accepts; "radius" has no property and is reachable only through myset
		/// and myget.
		/// </summary>
		static string [] valid= {"name","story","istutorial","ispeaceful","iscreative","seed","radius","isflat","cancheat"};
		public Dictionary<string,string> misc=new Dictionary<string,string>();
		
		public string tojson()
		{
			return JsonConvert.SerializeObject(this);
		}
		public bool myget_bool(string x)
		{
			// A bool is stored as "true" or an empty string; any other stored value reads as
			// false.
			if(myget(x)=="true") return true;
			return false;
		}
		public void myset_bool(string x,bool t)
		{
			myset(x,(t==true)?"true":"");
		}
		public string myget(string x)
		{
			string v;
			// A missing key reads as an empty string, which the bool getters treat as false.
			if(misc.TryGetValue(x,out v)) {
				return v;
			}
			return "";
		}
		public bool myset(string x,string v)
		{
			
			// Unknown keys are logged and not stored. Deserializing fills misc directly, so it is
			// not limited to these keys.
			if(!valid.Contains(x)) {
				Loger.log("FATAL WSET ERROR, CANNOT SET VARAIBLE {0} {1}",x,v );
				return false;
			}
			Loger.log("world:myset {0} {1} worked...",x,v);
				
			misc[x]=v;
			return true;
		}
		
		public static WorldSettings fromjson(string s)
		{
			return JsonConvert.DeserializeObject <WorldSettings>(s);
		}
	}
	
	////////////////////////////////////////
	/// These routines below handle the writing of the world to the disk which happens when the server
	/// closes down. They are only used by the server process.
	
	public class WorldDisk {
		// contains the part of the world not handled by cuboids
		// everything in here will be overwritten when the server
		// is opened as it will be sent over,
		// but is also used by the server when its read from disk
		
		// time of day so night returns...
		public float world_time;
		/// <summary>
		/// Copied to and from the World by the constructor and apply.
		/// </summary>
		public bool safemode=false; // true for cloud worlds
		static string wpath(World w)
		{	
			return w.path()+"/world.dat";
		}
		public WorldSettings wset;

		/// <summary>
		/// usedplaces flattened row by row: cell (x, y) sits at x + y*USEDSZ, e.g. (2, 1) at USEDSZ
		/// + 2. Each byte is 1 for used and 0 otherwise.
		/// </summary>
		public byte [] usedplaces=new byte[World.USEDSZ*World.USEDSZ];
		public WorldAcl worldacl=new WorldAcl();
		
		public WorldDisk()
		{
			safemode=false;
			world_time=0;
			worldacl=new WorldAcl();
		}
		
		public WorldDisk(World w)
		{
			Loger.log("WORLD_DISK, CREATING DISK FILE");
			// a disk copy of usedplaces
			int nused=0;
			// wset and acl are assigned by reference, so the snapshot shares those objects with
			// the World.
			wset=w.wset;
			worldacl=w.acl;
			safemode=w.safemode;
			world_time= w.world_time;
			for(int y=0;y<World.USEDSZ;y++) 
			{
				for(int x=0;x<World.USEDSZ;x++) 
				{
					byte ret=0;
					if(w.usedplaces[x,y]) {ret=1; nused++;}
					usedplaces[(x+y*World.USEDSZ)]=ret;
				}
			}
			Loger.log("world usedplaces saved Nused is {0}",nused);
		}
		
		/// <summary>
		/// Inverse of the snapshot constructor; a byte of 1 becomes true and any other value
		/// becomes false.
		/// </summary>
		public void apply(World w)
		{
			w.world_time=world_time;
			w.wset=wset;
			w.safemode=safemode;
			w.acl=worldacl;
			
			Loger.log("==Apply world time {0} server {1} cancheat", w.world_time,w.isserver,w.wset.cancheat );
			for(int y=0;y<World.USEDSZ;y++) 
			{
				for(int x=0;x<World.USEDSZ;x++) 
				{
					w.usedplaces[x,y]= (usedplaces[(x+y*World.USEDSZ)]==1);

				}
			}
		}
		
		public void save_disk(World w)
		{
			// Only server worlds are written; on a client this does nothing.
			if(!w.isserver) return;
			save_disk(w.path());
		}
					
		public void save_disk(string path)
		{
            Loger.log("world_save path ({0})",path);
            
			if(!Directory.Exists(path)) {
				Directory.CreateDirectory(path);
			}
			
			// write usedblocks out to a single file
			string wfn=Path.Combine(path,"world.dat.new");
			
			string realfile=Path.Combine(path,"world.dat");

			string js=tojson();
			// Up to four write attempts, 200 ms apart; the last IOException is rethrown to the
			// caller.
			int NN=4;
			for(int n=1;n<=NN;n++) {
				try {
					File.WriteAllText(wfn,js);
				}
				catch(IOException ex) {
					Loger.log("error writing file, trying again {0}",ex.Message);
					if(n==NN) throw ;// rethrow
					Thread.Sleep(200); // nice long delay between tries, it becomes so obvious it hangs otherwise 
					continue;
				}
				break; // got it written
			}
			
			// remove world.dat old file and swap
			if(File.Exists(realfile)) File.Delete(realfile);
			
			File.Move(wfn,realfile);
		}
		
		/// <summary>
		/// Returns false when world.dat is missing and leaves the World untouched; otherwise the
		/// file's values overwrite it through apply.
		/// </summary>
		public static bool load_disk(World w)
		{
			if(!File.Exists(wpath(w))) return false;
			
			string js=File.ReadAllText(wpath(w));
			var wd=WorldDisk.fromjson(js);
			Loger.log("load_disk: world1 {0}",w.wset.name);
			wd.apply(w);
			Loger.log("load_disk: world2 {0}",w.wset.name);
			return true;
		}
		
		public static WorldDisk load_disk(string path)
		{
			string wpath=Path.Combine(path,"world.dat");

			// Missing file gives null, which callers must check.
			if(!File.Exists(wpath)) return null;
			
			string js=File.ReadAllText(wpath);
			var wd=WorldDisk.fromjson(js);
			return wd;
		}
		
		public string tojson()
		{
			// Newtonsoft writes the usedplaces byte array as a base64 string.
			return JsonConvert.SerializeObject(this);
		}
		
		public static WorldDisk fromjson(string s)
		{
			return JsonConvert.DeserializeObject <WorldDisk>(s);
		}
		
	}
}
