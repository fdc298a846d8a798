// Stand-in for System.Speech.Synthesis (not in Mono): one voice that espeak-ng has.
namespace System.Speech.Synthesis
{
	public class InstalledVoice
	{
		public VoiceInfo VoiceInfo { get; private set; }

		internal InstalledVoice(VoiceInfo info)
		{
			VoiceInfo = info;
		}
	}
}
