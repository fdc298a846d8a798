/*
 * Pairs an intro message with the seconds to wait after it before the next one is sent.
 */
namespace balls.server
{
    public class Intro
    {
        public string say;
        public int wait;
        public Intro(int wait, string say)
        {
            this.say = say;
            this.wait = wait;
        }
    }
}
