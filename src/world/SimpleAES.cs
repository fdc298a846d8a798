using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace balls.world
{
	/// <summary>
	/// Keeps the stored password out of plain sight in userinfo.dat: AES with a key made from a
	/// fixed phrase, a fresh IV written in front of each text, all in Base64.
	/// </summary>
	public class SimpleAES
	{
		byte[] key;

		public SimpleAES()
		{
			using (var kd = new Rfc2898DeriveBytes("userinfo.dat", Encoding.UTF8.GetBytes("balls.world"), 1000))
				key = kd.GetBytes(32);
		}

		public string EncryptToString(string s)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				aes.GenerateIV();
				byte[] plain = Encoding.UTF8.GetBytes(s ?? "");
				byte[] enc = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
				byte[] all = new byte[aes.IV.Length + enc.Length];
				aes.IV.CopyTo(all, 0);
				enc.CopyTo(all, aes.IV.Length);
				return Convert.ToBase64String(all);
			}
		}

		public string DecryptString(string s)
		{
			byte[] all = Convert.FromBase64String(s ?? "");
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				byte[] iv = new byte[aes.BlockSize / 8];
				Array.Copy(all, iv, iv.Length);
				aes.IV = iv;
				byte[] plain = aes.CreateDecryptor().TransformFinalBlock(all, iv.Length, all.Length - iv.Length);
				return Encoding.UTF8.GetString(plain);
			}
		}
	}
}
