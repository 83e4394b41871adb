/*
 * Gives each module a blocking inbox linked to the shared router. StartModule starts a background
 * thread that builds the queue there, so the queue is registered under that thread's ID. The
 * thread then wires the queue to the module and runs the module. Other threads Add messages, and
 * the owning thread reads them with TryGet_NonBlocking or Get_BlockUntilMessageOrAppExit; Send and
 * Broadcast only forward to the router.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Zennorio.Log;

namespace PullingCollect
{
	public class MessageQueue
	{
		private readonly BlockingCollection<Message> queue = new BlockingCollection<Message>();

		public AbstractModule module;
		public long startTickTime;
		public readonly MessageControl msg_control;
		public readonly int threadId;

		public MessageQueue(MessageControl msg_control)
		{
			this.msg_control = msg_control;
			// The queue must be built on the thread that will send, because the router finds the
			// sender by the current thread ID. TryAdd leaves any existing entry for that ID in
			// place.
			threadId = Thread.CurrentThread.ManagedThreadId;
			msg_control.messageQueues.TryAdd(threadId, this);
		}

		public int Count => queue.Count;

		public void StopReceivingMessages()
		{
			// After this, Add drops new messages silently, while readers can still drain what is
			// already queued.
			queue.CompleteAdding();
		}

		public void Add(Message msg)
		{
			if (msg == null)
				throw new ArgumentNullException("msg");

			try {
				if (queue.IsAddingCompleted) {
					return;
				}
				queue.TryAdd(msg);
			} catch (ObjectDisposedException ode) {
				FLog.Error("Queue disposed.", ode);
			} catch (InvalidOperationException ioe) {
				// CompleteAdding racing the check above makes TryAdd throw; that case is expected
				// and not logged.
				if (!queue.IsAddingCompleted) {
					FLog.Error("Invalid operation.", ioe);
				}
			}
		}

		public void Add(string name, JObject msg)
		{
			Add(new Message(name, msg));
		}

		public void Send(string addr, JObject msg)
		{
			msg_control.Send(addr, msg);
		}

		public void Send(string addr, object msg)
		{
			msg_control.Send(addr, msg);
		}

		public void Send(string addr, string msg)
		{
			msg_control.Send(addr, msg);
		}

		public void Broadcast(object obj, int? currThreadId = null)
		{
			msg_control.Broadcast(obj, currThreadId);
		}

		public void Broadcast(string json, int? currThreadId = null)
		{
			msg_control.Broadcast(json, currThreadId);
		}

		public void Broadcast(JObject msg, int? currThreadId = null)
		{
			msg_control.Broadcast(msg, currThreadId);
		}

		public Message TryGet_NonBlocking()
		{
			try {
				Message result;
				if (queue.TryTake(out result)) {
					return result;
				}
			} catch (ObjectDisposedException ode) {
				FLog.Error("Queue disposed.", ode);
			}
			return null;
		}

		public Message Get_BlockUntilMessageOrAppExit()
		{
			try {
				// A null result covers app exit, a queue that is completed and empty, and
				// disposal, so callers get null rather than an exception.
				Message result = queue.Take(AbstractModule.AppExitToken);

				return result;
			} catch (ObjectDisposedException ode) {
				FLog.Error("Queue disposed.", ode);
			} catch (OperationCanceledException oce) {
				FLog.Error("Token cancelled.", oce);
			} catch (InvalidOperationException ioe) {
				FLog.Error("Invalid operation.", ioe);
			}
			return null;
		}

		public static Thread StartModule(AbstractModule module, MessageControl mb, ApartmentState aps = ApartmentState.Unknown)
		{
			try {
				Thread thr = new Thread(() =>
				{
					try {
						MessageQueue msg_queue = new MessageQueue(mb); // MessageQueue constructor adds itself to mb.messageQueues
						msg_queue.module = module;
						module.messageQueue = msg_queue;
						msg_queue.startTickTime = Util.TickCount;
						module.Run();
					} catch (Exception ex) {
						MainForm.HandleException(ex);
					}
				});
				if (aps != ApartmentState.Unknown) {
					thr.SetApartmentState(aps);
				}
				// Background thread, so module threads don't keep the process alive after DoMain
				// returns.
				thr.IsBackground = true;
				thr.Start();
				return thr;
			} catch (Exception ex) {
				MainForm.HandleException(ex);
			}
			// Null when the thread could not be created or started.
			return null;
		}
	}
}
