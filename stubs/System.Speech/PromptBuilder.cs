// Stand-in for System.Speech.Synthesis (not in Mono): collects text, each part with the voice
// that was started for it ("" for the default voice).
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace System.Speech.Synthesis
{
	public class PromptBuilder
	{
		internal List<KeyValuePair<string, string>> parts = new List<KeyValuePair<string, string>>();
		Stack<string> voices = new Stack<string>();

		public void StartVoice(string name)
		{
			voices.Push(name);
		}

		public void EndVoice()
		{
			voices.Pop();
		}

		public void AppendText(string text)
		{
			parts.Add(new KeyValuePair<string, string>(voices.Count > 0 ? voices.Peek() : "", text));
		}

		// The prompt as SSML.
		public string ToXml()
		{
			StringBuilder sb = new StringBuilder("<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"en-US\">");
			foreach (var p in parts)
			{
				if (p.Key != "")
					sb.AppendFormat("<voice name=\"{0}\">", SecurityElement.Escape(p.Key));
				sb.Append(SecurityElement.Escape(p.Value));
				if (p.Key != "")
					sb.Append("</voice>");
			}
			return sb.Append("</speak>").ToString();
		}
	}
}
