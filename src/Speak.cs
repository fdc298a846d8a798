/*
 * Speaks text through System.Speech, picking a male or female installed voice by the v argument
 * and playing it asynchronously at the current volume.
 */
using JalranoLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;

namespace balls
{
	public class Speak
	{
        private SpeechSynthesizer reader = new SpeechSynthesizer();
        private List<string> voices = new List<string>();
        string mvoice;
        string fvoice;
        public float volume = 1.0f;
        public void say(int v, string text)
        {
            PromptBuilder pb = new PromptBuilder();

       

            // Voices are listed and logged only while the list is empty; each match overwrites the
            // last, so the last male voice and the last non-male voice are kept.
            if (voices.Count() == 0)
            {// first
                mvoice = fvoice = "";
                foreach (InstalledVoice iv in reader.GetInstalledVoices())
                {
                    VoiceInfo info = iv.VoiceInfo;
                    Loger.log(" Voice Name: {0} {1} {2}",info.Name, info.Age,info.Gender );
                    if (info.Gender == VoiceGender.Male)
                        mvoice = info.Name;
                    else
                        fvoice = info.Name;
                    voices.Add(info.Name);
                }
                Loger.log("Voices chosen {0} and {1}", mvoice, fvoice);
            }
            // With no male voice, male requests use the female one; if both are empty, no voice
            // element is added and the synthesizer's current voice speaks.
            if (mvoice == "")
            {
                mvoice = fvoice;
            }

            string voice = (v == 1) ? mvoice : fvoice;
            if (voice.Length > 0)
            {
                pb.StartVoice(voice);
            }
            pb.AppendText(text);
            if (voice.Length > 0)
                pb.EndVoice();
            string x = pb.ToXml();

            // Speak the input text asynchronously.
            reader.Volume = (int)(volume * 100.0);

            reader.SpeakAsync(pb);
        }
	}
}
