// Stand-in for System.Speech.Synthesis.SpeechSynthesizer, which Mono does not have: the voices
// are espeak-ng's voice variants (on its default English voice), and the text is spoken by
// running espeak-ng, one prompt after the other.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
	public class SpeechSynthesizer
	{
		public int Volume = 100;
		List<InstalledVoice> installed;
		Task queue = Task.FromResult(0);
		object qlock = new object();

		// "espeak-ng --voices=variant" prints a header, then lines of
		// "Pty Language Age/Gender VoiceName File", e.g. " 5  variant  --/F  Alicia  !v/Alicia".
		// With no espeak-ng there are no voices.
		public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
		{
			installed = new List<InstalledVoice>();
			string output;
			try
			{
				output = run("--voices=variant", null);
			}
			catch (Exception)
			{
				output = "";
			}
			string[] lines = output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 1; i < lines.Length; i++)
			{
				string[] f = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length < 5)
					continue;
				string[] ag = f[2].Split('/');
				VoiceGender gender = VoiceGender.Neutral;
				if (ag[ag.Length - 1] == "M")
					gender = VoiceGender.Male;
				if (ag[ag.Length - 1] == "F")
					gender = VoiceGender.Female;
				int years;
				VoiceAge age = VoiceAge.NotSet;
				if (int.TryParse(ag[0], out years))
					age = years < 13 ? VoiceAge.Child : years < 20 ? VoiceAge.Teen : years < 60 ? VoiceAge.Adult : VoiceAge.Senior;
				string file = f[4];
				string id = "en+" + file.Substring(file.LastIndexOf('/') + 1);
				installed.Add(new InstalledVoice(new VoiceInfo(f[3], id, gender, age)));
			}
			return installed.AsReadOnly();
		}

		// Returns at once; the prompt is spoken after those queued before it.
		public void SpeakAsync(PromptBuilder prompt)
		{
			List<string> args = new List<string>();
			foreach (var p in prompt.parts)
			{
				string voice = "";
				if (p.Key != "")
				{
					voice = "-v " + p.Key + " ";
					if (installed != null)
						foreach (InstalledVoice iv in installed)
							if (iv.VoiceInfo.Name == p.Key)
								voice = "-v " + iv.VoiceInfo.Id + " ";
				}
				args.Add(voice + "-a " + Volume + " --stdin");
			}
			lock (qlock)
			{
				queue = queue.ContinueWith(t =>
				{
					for (int i = 0; i < args.Count; i++)
						run(args[i], prompt.parts[i].Value);
				});
			}
		}

		static string run(string args, string input)
		{
			ProcessStartInfo psi = new ProcessStartInfo("espeak-ng", args);
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = input != null;
			psi.RedirectStandardOutput = input == null;
			using (Process p = Process.Start(psi))
			{
				string output = "";
				if (input != null)
				{
					p.StandardInput.Write(input);
					p.StandardInput.Close();
				}
				else
					output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}
	}
}
