
/*
 * Keeps a user name, password and token, and stores them as JSON in userinfo.dat under
 * Reality.root. save fills pass2 from pass through SimpleAES's EncryptToString before serializing,
 * and load_disk reads the file and reverses that with DecryptString. pass itself is never written
 * to the file.
 */
using OpenTK;
using balls;
using btale;
using System.IO;
using Ionic.Zip;
using OpenTK.Input;
using JalranoLib;
using Newtonsoft.Json;

namespace balls
{
	public class UserInfo
	{
		public  UserInfo(string user)
		{
			this.user = user;
		}
		public string user;
		/// <summary>
		/// Left out of the JSON by JsonIgnore, so only pass2 reaches the file.
		/// </summary>
		[JsonIgnore]
		public string pass;
		public string pass2;
		public string token = "";

		public string tojson()
		{
			return JsonConvert.SerializeObject (this);
		}

		public static UserInfo fromjson(string s)
		{
			return JsonConvert.DeserializeObject<UserInfo>(s);
		}
		public static string path()
		{
			return Path.Combine(Reality.root,"userinfo.dat");
		}
		public void save()
		{
			balls.world.SimpleAES sa = new balls.world.SimpleAES();
			pass2 = sa.EncryptToString (pass);
			string s= tojson();
			if (!Directory.Exists (path().path_only ()))
				Directory.CreateDirectory (path().path_only ());
			File.WriteAllText (path(), s);
		}

		public static UserInfo load_disk()
		{
			balls.world.SimpleAES sa = new balls.world.SimpleAES();
			// When there is no file yet, a user with an empty name is returned instead of an
			// error.
			if (!File.Exists (path ()))
				return new UserInfo ("");
			string s= File.ReadAllText(path());
			UserInfo ui = fromjson (s);
			ui.pass = sa.DecryptString (ui.pass2);
			return ui;
		}
	}
}
