/*
 * Carries one JSON message together with the sending module's name and a UTC tick stamp taken at
 * creation.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PullingCollect
{
	public class Message
	{
		public long timeStamp = DateTime.UtcNow.Ticks;
		public JObject message;
		public string originator;

		public delegate void WhenStringDelegate(string value);

		public Message(string originator, JObject msg)
		{
			this.originator = originator;
			message = msg;
		}

		public bool whenString(string key, WhenStringDelegate whenStrDelegate)
		{
			// A missing key or a JSON null yields null and returns false, whereas hasKey is true
			// for a key that holds null.
			string value = (string)message[key];
			if (value != null) {
				whenStrDelegate?.Invoke(value);
				return true;
			}
			return false;
		}

		public bool hasKey(string key)
		{
			return (message.Property(key)) != null;
		}
	}
}
