/*
 * Formats a message with String.Format and sends the resulting text through the inherited link.
 */
using System;
using OpenTK;
using TcpLib;
using Mylib;

namespace balls.server
{
    class Glink : Link
	{
        public void netprintf(string format, params object[] args)
        {
            string sendstr = String.Format(format, args);
            this.send(String.Format("{0}", sendstr));
        }
    }
}
