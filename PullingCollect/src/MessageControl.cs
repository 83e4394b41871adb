/*
 * Routes JSON messages between module queues, which are registered under their thread's managed
 * ID. Objects are serialized and strings parsed into a JObject first.
 */
using System.Threading;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zennorio.Log;

namespace PullingCollect
{
	public class MessageControl
	{
		public ConcurrentDictionary<int, MessageQueue> messageQueues = new ConcurrentDictionary<int, MessageQueue>();

		// send to everyone but the sender itself
		public void Broadcast(object obj, int? currThreadId = null)
		{
			string json = JsonConvert.SerializeObject(obj);

			Broadcast(json, currThreadId);
		}

		public void Broadcast(string json, int? currThreadId = null)
		{
			JObject msg = JObject.Parse(json);

			Broadcast(msg, currThreadId);
		}

		public void Broadcast(JObject msg, int? currThreadId = null)
		{
			// The sending thread must own a registered queue, or the indexer throws
			// KeyNotFoundException; that queue's module name becomes the originator.
			int threadId = currThreadId ?? Thread.CurrentThread.ManagedThreadId;
			string name = messageQueues[threadId].module.name;
			foreach (int thrdId in messageQueues.Keys) {
				// Every queue except the sender's receives the same JObject instance.
				if (messageQueues[thrdId].threadId != threadId) {
					messageQueues[thrdId].Add(name, msg);
				}
			}
		}

		// only sends to modules named 'sendto'
		public void Send(string sendto, object obj)
		{
			Send(sendto, JsonConvert.SerializeObject(obj));
		}

		public void Send(string sendto, string json)
		{
			Send(sendto, JObject.Parse(json));
		}

		public void Send(string sendto, JObject msg)
		{
			int currentThreadId = Thread.CurrentThread.ManagedThreadId;
			string name = messageQueues[currentThreadId].module.name;
			foreach (int threadId in messageQueues.Keys) {
				// Delivers to every other queue whose module name equals sendto, so zero, one or
				// several modules may receive it.
				if (messageQueues[threadId].threadId != currentThreadId && messageQueues[threadId].module.name == sendto) {
					messageQueues[threadId].Add(name, msg);
				}
			}
		}
	}
}
