/*
 * Asks the game server at Reality.ROOTURL whether a user's token is valid. It fetches a URL and
 * reads the first JSON line of the reply into a Jresponse, whose result, info and score become the
 * outcome.
 */
using System;
using Ionic.Zip;
using OpenTK.Input;
using JalranoLib;
using System.IO;
using OpenTK;
using System.Net;
using Newtonsoft.Json;
namespace balls
{
	public class WebUtil
	{
		public static bool token_check(string user,string token,out string reason,out int score)
		{
			reason="ok";
			score = 0;
			// user and token go into the query string exactly as given.
			var url = String.Format(Reality.ROOTURL+"/user/check.ashx?user={0}&token={1}",user,token);
			var  resp = url_jresponse (url);
			// url_jresponse reports network failures and empty replies as a Jresponse with result
			// false, not null. So this branch runs only when the JSON line parses to null.
			if (resp == null)
				return false;
			Loger.log ("token_check: response {0} {1} score={2}", resp.result, resp.info,resp.score);
			// score is copied even when the check fails.
			score = resp.score;
			if (resp.result)
				return true;
			reason = resp.info;
			return false;
		}
		public static Jresponse url_jresponse(string sURL)
		{
			WebRequest wrGETURL;
			wrGETURL = WebRequest.Create(sURL);
			Jresponse ret = null;
			// Only the part before '?' is logged, which keeps the token out of the log.
			Loger.log ("Sending URL: {0}", sURL.Split('?')[0]);
			// 10000 ms, which is ten seconds.
			wrGETURL.Timeout = 10000;
			try
			{
				using (WebResponse objResponse = wrGETURL.GetResponse())
				using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream()))
				{
				string sLine = "";
				int i = 0;
				while (sLine != null)
				{
					i++;
					sLine = objReader.ReadLine();
					if (sLine != null)
					{
						Loger.log("url_response length {0}",sLine.Length);
						// Lines shorter than two characters are skipped. The first longer line is
						// parsed and returned, and the rest of the reply is ignored.
						if (sLine.Length >= 2)
						{
							ret = Jresponse.FromString (sLine);
							return ret;
						}
					}
				}
				}
			}
			catch(Exception e)
			{
				Loger.log ("url_jresponse: get failed {0}", e.Message);
				return new Jresponse (false,"netfailed "+e.Message,"","","",0);
			}
			return new Jresponse (false,"invalid response - nothing valid came back","","","",0);
		}
	}
}
