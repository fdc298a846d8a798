/*
 * Checks the sound, speech and webcam code against inputs made during the test: an Ogg fixture
 * file, generated bitmaps, a shell script standing in for espeak-ng, and OpenAL Soft's null
 * driver. The helpers `data`, `tempdir` and `wait_for` locate fixtures, give each test its own
 * folder and poll for results that arrive on other threads. Each test that changes an environment
 * variable (TOUCHLESS_FRAMES, PATH or ALSOFT_DRIVERS) restores the old value in `finally`, so
 * later tests see the process as it was.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using balls;
using HeadTrack;
using OpenTK;
using Xunit;

public class SoundTests
{
	/// <summary>
	/// Fixture files sit in a data folder three levels above the folder of the test assembly.
	/// </summary>
	static string data(string name)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data", name);
	}

	/// <summary>
	/// Each call makes a new uniquely named folder under the temp path, and the tests do not delete
	/// it.
	/// </summary>
	static string tempdir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "soundtest_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>
	/// Polls up to 100 times at 50 ms, about five seconds, then returns one last check, so a
	/// success on the final wait still counts.
	/// </summary>
	static bool wait_for(Func<bool> done)
	{
		for (int i = 0; i < 100 && !done(); i++)
			Thread.Sleep(50);
		return done();
	}

	[Fact]
	public void OggFileDecodesToRawPcm()
	{
		// tone.ogg: 0.25 s of stereo at 8000 Hz = 2000 frames of 2 channels of 16 bits.
		string outfile = Path.Combine(tempdir(), "tone.raw");
		OggFile.decode_file(data("tone.ogg"), outfile);
		// 2000 frames × 2 channels × 2 bytes gives 8000 bytes of PCM.
		Assert.Equal(2000 * 2 * 2, new FileInfo(outfile).Length);
	}

	[Fact]
	public void WebcamFramesWithABlobMovingRightRaiseAtx()
	{
		// Three frames (the first is only stored, the second gives the first motion mask) of a
		// bright square moving 10 px right each time, delivered by the camera of the folder.
		string dir = tempdir();
		for (int i = 0; i < 3; i++)
		{
			using (Bitmap b = new Bitmap(320, 240))
			using (Graphics g = Graphics.FromImage(b))
			{
				g.Clear(Color.Black);
				g.FillRectangle(Brushes.White, 100 + i * 10, 80, 40, 60);
				b.Save(Path.Combine(dir, "frame" + i + ".png"));
			}
		}
		string old = Environment.GetEnvironmentVariable("TOUCHLESS_FRAMES");
		Environment.SetEnvironmentVariable("TOUCHLESS_FRAMES", dir);
		try
		{
			MyWebcam cam = new MyWebcam();
			cam.start(0);
			// 50 is the value atx keeps when there is no motion, as the test without a camera
			// shows, so any change means a motion mask was worked out.
			Assert.True(wait_for(() => cam.atx != 50));
			Assert.True(cam.atx > 50);
			Assert.Equal(50, cam.aty);
		}
		finally
		{
			Environment.SetEnvironmentVariable("TOUCHLESS_FRAMES", old);
		}
	}

	[Fact]
	public void WebcamStartWithoutCameraIsLoggedNotThrown()
	{
		string old = Environment.GetEnvironmentVariable("TOUCHLESS_FRAMES");
		Environment.SetEnvironmentVariable("TOUCHLESS_FRAMES", null);
		try
		{
			MyWebcam cam = new MyWebcam();
			cam.start(0);
			// With no frame folder set, start must return without throwing and leave atx at 50.
			Assert.Equal(50, cam.atx);
		}
		finally
		{
			Environment.SetEnvironmentVariable("TOUCHLESS_FRAMES", old);
		}
	}

	[Fact]
	public void SpeakWithNoVoicesUsesTheDefaultVoice()
	{
		// An espeak-ng that lists no voices and records what it is asked to say.
		string dir = tempdir();
		string fake = Path.Combine(dir, "espeak-ng");
		// Asked for voices, the script prints only the header line, so no voice is listed;
		// otherwise it saves stdin and its arguments, writing args before text is moved into place
		// so seeing text means both files are complete.
		File.WriteAllText(fake, "#!/bin/sh\n" +
			"if [ \"$1\" = \"--voices=variant\" ]; then echo 'Pty Language Age/Gender VoiceName File Other Languages'; exit 0; fi\n" +
			"cat > '" + dir + "/text.tmp'; echo \"$@\" > '" + dir + "/args'; mv '" + dir + "/text.tmp' '" + dir + "/text'\n");
		System.Diagnostics.Process.Start("chmod", "+x " + fake).WaitForExit();
		string oldpath = Environment.GetEnvironmentVariable("PATH");
		// Putting the folder first in PATH makes the script win over any installed espeak-ng.
		Environment.SetEnvironmentVariable("PATH", dir + ":" + oldpath);
		try
		{
			Speak speak = new Speak();
			speak.volume = 0.5f;
			speak.say(1, "hello there");
			Assert.True(wait_for(() => File.Exists(Path.Combine(dir, "text"))));
			Assert.Equal("hello there", File.ReadAllText(Path.Combine(dir, "text")));
			// A volume of 0.5 shows up as the amplitude "-a 50".
			Assert.Equal("-a 50 --stdin", File.ReadAllText(Path.Combine(dir, "args")).Trim());
		}
		finally
		{
			Environment.SetEnvironmentVariable("PATH", oldpath);
		}
	}

	[Fact]
	public void AudioPlaysWavAndOggStopsAndSkipsMissingFiles()
	{
		// OpenAL Soft's null driver stands in for a sound device.
		string dir = tempdir();
		// The files are copied under base/sounds of the root set below, where the relative path
		// "sounds/…" finds them.
		Directory.CreateDirectory(Path.Combine(dir, "base", "sounds"));
		File.Copy(data("tone.ogg"), Path.Combine(dir, "base", "sounds", "music.ogg"));
		File.Copy(data("click.wav"), Path.Combine(dir, "base", "sounds", "click.wav"));
		string olddrivers = Environment.GetEnvironmentVariable("ALSOFT_DRIVERS");
		Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
		string oldroot = Util.getcommon();
		try
		{
			Util.setroot(dir);
			// ALSOFT_DRIVERS is already null here, so the context is created on the null driver.
			Audio.init_context();
			Audio music = new Audio();
			music.play("sounds/music.ogg", new Vector3(0, 0, 0), true, true);
			Assert.True(music.isplaying());
			Audio sound = new Audio();
			sound.play("sounds/click.wav", new Vector3(3, 0, 0));
			Assert.True(sound.isplaying());
			// A short sound ends by itself.
			Assert.True(wait_for(() => !sound.isplaying()));
			Assert.True(music.isplaying());
			// stopnice fades the music out over the next idle calls.
			music.stopnice();
			Assert.True(music.isplaying());
			// idle is called on every poll because the fade only moves forward inside it.
			Assert.True(wait_for(() => { music.idle(); return !music.isplaying(); }));
			sound.play("sounds/click.wav", new Vector3(3, 0, 0));
			sound.stop("click");
			Assert.False(sound.isplaying());
			Audio missing = new Audio();
			missing.play("sounds/none.wav", new Vector3(0, 0, 0));
			// A missing file plays nothing and throws nothing.
			Assert.False(missing.isplaying());
		}
		finally
		{
			Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", olddrivers);
			// The old root is put back only when one was known.
			if (oldroot != null)
				Util.setroot(oldroot);
		}
	}
}
