using System;
using System.Collections.Generic;
using System.IO;
using OpenTK;
using OpenTK.Audio;
using OpenTK.Audio.OpenAL;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
	/// <summary>
	/// One sound channel on OpenAL: each play replaces what the channel was playing. Sounds are
	/// .wav files, or .ogg files decoded through OggDecodeStream, found by Util.map_file and kept
	/// once loaded. Music plays at the listener, other sounds at the place given. Without
	/// init_context (the server) or without a sound device every call does nothing.
	/// </summary>
	public class Audio
	{
		public float volume = 1f;
		int source;
		bool fading;
		DateTime fade_start;

		static AudioContext context;
		static Dictionary<string, int> buffers = new Dictionary<string, int>();
		// Sources are shared: a source that has stopped may be taken by another channel.
		static Dictionary<int, Audio> owners = new Dictionary<int, Audio>();
		const double FADE_SECONDS = 0.3;

		public Audio() { }

		public void play(string sound, Vector3 at, bool b1 = false, bool b2 = false)
		{
			if (context == null)
				return;
			int buffer = load(sound);
			if (buffer == 0 || !take_source())
				return;
			fading = false;
			AL.SourceStop(source);
			AL.Source(source, ALSourcei.Buffer, buffer);
			AL.Source(source, ALSourceb.Looping, b1);
			AL.Source(source, ALSourceb.SourceRelative, b2);
			if (b2)
				at = Vector3.Zero;
			AL.Source(source, ALSource3f.Position, ref at);
			AL.Source(source, ALSourcef.Gain, volume);
			AL.SourcePlay(source);
		}

		public void stop(string name)
		{
			if (owns())
				AL.SourceStop(source);
		}

		public bool isplaying()
		{
			return owns() && AL.GetSourceState(source) == ALSourceState.Playing;
		}

		public void set_position(Vector3 at)
		{
			if (owns())
				AL.Source(source, ALSource3f.Position, ref at);
		}

		/// <summary>
		/// Fades the sound out over FADE_SECONDS; idle carries the fade on.
		/// </summary>
		public void stopnice()
		{
			if (!isplaying())
				return;
			fading = true;
			fade_start = DateTime.UtcNow;
		}

		public void idle()
		{
			if (!fading || !owns())
				return;
			double t = (DateTime.UtcNow - fade_start).TotalSeconds / FADE_SECONDS;
			if (t >= 1)
			{
				fading = false;
				AL.SourceStop(source);
				return;
			}
			AL.Source(source, ALSourcef.Gain, volume * (float)(1 - t));
		}

		public static void place_me(Vector3 at, Vector3 look, Vector3 up)
		{
			if (context == null)
				return;
			AL.Listener(ALListener3f.Position, ref at);
			AL.Listener(ALListenerfv.Orientation, ref look, ref up);
		}

		public static void init_context()
		{
			try
			{
				context = new AudioContext();
				Loger.log("audio: device {0}", context.CurrentDevice);
			}
			catch (Exception e)
			{
				context = null;
				Loger.log("audio: no sound device, sounds are off: {0}", e.Message);
			}
		}

		bool owns()
		{
			Audio owner;
			return source != 0 && owners.TryGetValue(source, out owner) && owner == this;
		}

		bool take_source()
		{
			if (owns())
				return true;
			source = 0;
			foreach (var kv in owners)
			{
				if (AL.GetSourceState(kv.Key) != ALSourceState.Playing)
				{
					source = kv.Key;
					break;
				}
			}
			if (source == 0)
			{
				source = AL.GenSource();
				if (AL.GetError() != ALError.NoError)
				{
					source = 0;
					return false;
				}
			}
			owners[source] = this;
			return true;
		}

		/// <summary>
		/// The OpenAL buffer of a sound file, 0 when it cannot be read (logged once).
		/// </summary>
		static int load(string sound)
		{
			int buffer;
			if (sound == null)
				return 0;
			if (buffers.TryGetValue(sound, out buffer))
				return buffer;
			buffer = 0;
			try
			{
				using (Stream file = File.OpenRead(Util.map_file(sound)))
				{
					Stream wav = file;
					if (sound.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
						wav = new OggDecoder.OggDecodeStream(file, false);
					int channels, rate, bits;
					byte[] data = read_wav(wav, out channels, out rate, out bits);
					ALFormat format = channels == 1 ? (bits == 8 ? ALFormat.Mono8 : ALFormat.Mono16)
						: (bits == 8 ? ALFormat.Stereo8 : ALFormat.Stereo16);
					buffer = AL.GenBuffer();
					AL.BufferData(buffer, format, data, data.Length, rate);
				}
			}
			catch (Exception e)
			{
				Loger.log("audio: cannot load {0}: {1}", sound, e.Message);
			}
			buffers[sound] = buffer;
			return buffer;
		}

		/// <summary>
		/// Reads a RIFF/WAVE stream front to back (it need not seek): the fmt chunk and the PCM
		/// of the data chunk.
		/// </summary>
		static byte[] read_wav(Stream s, out int channels, out int rate, out int bits)
		{
			BinaryReader r = new BinaryReader(s);
			if (new string(r.ReadChars(4)) != "RIFF")
				throw new InvalidDataException("not a wave file");
			r.ReadInt32();
			if (new string(r.ReadChars(4)) != "WAVE")
				throw new InvalidDataException("not a wave file");
			channels = rate = bits = 0;
			while (true)
			{
				string id = new string(r.ReadChars(4));
				int len = r.ReadInt32();
				if (id == "fmt ")
				{
					if (r.ReadInt16() != 1)
						throw new InvalidDataException("not PCM");
					channels = r.ReadInt16();
					rate = r.ReadInt32();
					r.ReadBytes(6);
					bits = r.ReadInt16();
					r.ReadBytes(len - 16);
				}
				else if (id == "data")
				{
					if (rate == 0)
						throw new InvalidDataException("no fmt chunk");
					return r.ReadBytes(len);
				}
				else
				{
					r.ReadBytes(len + (len & 1));
				}
			}
		}
	}
}
