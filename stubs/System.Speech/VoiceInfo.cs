// Stand-in for System.Speech.Synthesis (not in Mono): the description of one espeak-ng voice.
namespace System.Speech.Synthesis
{
	public enum VoiceGender { NotSet, Male, Female, Neutral }

	public enum VoiceAge { NotSet = 0, Child = 10, Teen = 15, Adult = 30, Senior = 65 }

	public class VoiceInfo
	{
		public string Name { get; private set; }
		public VoiceGender Gender { get; private set; }
		public VoiceAge Age { get; private set; }
		// The name espeak-ng takes after -v.
		internal string Id { get; private set; }

		internal VoiceInfo(string name, string id, VoiceGender gender, VoiceAge age)
		{
			Name = name;
			Id = id;
			Gender = gender;
			Age = age;
		}
	}
}
