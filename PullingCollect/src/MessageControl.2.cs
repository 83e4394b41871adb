/*
 * Routes JSON messages between modules that each run on their own thread. MessageControl keeps one
 * MessageQueue per managed thread id, and a queue registers itself under the id of the thread that
 * constructs it. StartModule builds that queue inside the module's new thread before calling Run.
 * Broadcast delivers a message to every queue except the sender's, and Send delivers it only to
 * queues whose module has the target name. Each receiver reads from its own blocking queue, either
 * by polling or by waiting until a message arrives or the application exits.
 */
using Zennorio.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PullingCollect
{
    public class MessageControl
    {
        /// <summary>
        /// Keyed by managed thread id. The sender's own name is looked up here, so Broadcast and
        /// Send must be called from a module thread, or given the id of a registered queue;
        /// otherwise the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public ConcurrentDictionary<int, MessageQueue> messageQueues = new ConcurrentDictionary<int, MessageQueue>();

        public void Broadcast(object obj, int? currThreadId = null)
        {
            var json = JsonConvert.SerializeObject(obj);
            Broadcast(json, currThreadId);
        }
        public void Broadcast(string json, int? currThreadId = null)
        {
            Broadcast(JObject.Parse(json), currThreadId);
        }
        /// <summary>
        /// The sender's queue is excluded by thread id. Every other queue receives a Message
        /// wrapping the same JObject instance, tagged with the sender's module name.
        /// </summary>
        public void Broadcast(JObject msg, int? currThreadId = null)
        {
            var threadId = currThreadId ?? Thread.CurrentThread.ManagedThreadId;
            var name = messageQueues[threadId].module.name;
            foreach (var key in messageQueues.Keys)
            {
                if (messageQueues[key].threadId != threadId)
                    messageQueues[key].Add(name, msg);
            }
        }
        public void Send(string sendto, object obj)
        {
            Send(sendto, JsonConvert.SerializeObject(obj));
        }
        public void Send(string sendto, string json)
        {
            Send(sendto, JObject.Parse(json));
        }
        /// <summary>
        /// Only queues whose module name equals sendto receive the message; several queues with
        /// that name each get it, and an unknown name delivers nothing.
        /// </summary>
        public void Send(string sendto, JObject msg)
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            var name = messageQueues[threadId].module.name;
            foreach (var key in messageQueues.Keys)
            {
                if (messageQueues[key].threadId != threadId &&
                    messageQueues[key].module.name == sendto)
                    messageQueues[key].Add(name, msg);
            }
        }
    }

    public class Message
    {
        public JObject message;
        public string originator;
        /// <summary>
        /// Set in ticks when the Message is created, which is when it is added to a queue.
        /// </summary>
        public long timeStamp = DateTime.UtcNow.Ticks;

        public Message(string originator, JObject msg)
        {
            this.originator = originator;
            this.message = msg;
        }

        public delegate void WhenStringDelegate(string value);
        /// <summary>
        /// Returns false when the key is missing or its value is null; otherwise it returns true
        /// even if no delegate is given.
        /// </summary>
        public bool whenString(string key, WhenStringDelegate whenStrDelegate)
        {
            string value = (string)message[key];
            if (value == null)
                return false;
            else
            {
                if (whenStrDelegate != null)
                    whenStrDelegate(value);
                return true;
            }
        }

        public bool hasKey(string key)
        {
            // Checks only top-level properties of the message object.
            return message.Property(key) != null;
        }
    }

    public class MessageQueue
    {
        public AbstractModule module;
        private readonly System.Collections.Concurrent.BlockingCollection<Message> queue = new System.Collections.Concurrent.BlockingCollection<Message>();
        public readonly MessageControl msg_control;
        public long startTickTime;
        public readonly int threadId;

        public MessageQueue(MessageControl msg_control)
        {
            this.msg_control = msg_control;
            // The queue belongs to the constructing thread; that thread's id is the routing key.
            this.threadId = Thread.CurrentThread.ManagedThreadId;
            msg_control.messageQueues.TryAdd(threadId, this);
        }

        public int Count => queue.Count;

        public void StopReceivingMessages()
        {
            // After this, Add silently drops new messages, and a blocking Get returns null once
            // the queue is empty.
            queue.CompleteAdding();
        }

        public void Add(Message msg)
        {
            if (msg == null)
                throw new ArgumentNullException(nameof(msg));

            try
            {
                // This check and TryAdd are separate steps, so completion can happen between them.
                // The resulting InvalidOperationException is then logged only if adding was not
                // actually completed.
                if (queue.IsAddingCompleted)
                    return;

                queue.TryAdd(msg);
            }
            catch (ObjectDisposedException ex)
            {
                FLog.Error("Queue disposed.", ex);
            }
            catch (InvalidOperationException ex)
            {
                if(!queue.IsAddingCompleted)
                    FLog.Error("Invalid operation.", ex);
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

        /// <summary>
        /// Returns null at once when the queue is empty.
        /// </summary>
        public Message TryGet_NonBlocking()
        {
            try
            {
                if (queue.TryTake(out var msg))
                    return msg;
            }
            catch (ObjectDisposedException ex)
            {
                FLog.Error("Queue disposed.", ex);
            }
            return null;
        }

        public Message Get_BlockUntilMessageOrAppExit()
        {
            try
            {
                // Waits until a message arrives. Cancellation of the application-exit token, or a
                // completed and empty queue, ends the wait with a logged exception and a null
                // result.
                return queue.Take(AbstractModule.AppExitToken);
            }
            catch (ObjectDisposedException ex)
            {
                FLog.Error("Queue disposed.", ex);
            }
            catch (OperationCanceledException ex)
            {
                FLog.Error("Token cancelled.", ex);
            }
            catch (InvalidOperationException ex)
            {
                FLog.Error("Invalid operation.", ex);
            }
            return null;
        }



        public static Thread StartModule(AbstractModule module, MessageControl mb, ApartmentState aps = ApartmentState.Unknown)
        {
            try
            {
                // The queue is created inside the new thread so that it is registered under that
                // thread's id, and it is attached to the module before Run starts.
                Thread t = new Thread(new ThreadStart(delegate ()
                {
                    try
                    {
                        var mq = new MessageQueue(mb);
                        mq.module = module;
                        module.messageQueue = mq;
                        mq.startTickTime = Util.TickCount;
                        module.Run();
                    }
                    catch (Exception ex)
                    {
                        MainForm.HandleException(ex);
                    }
                }));
                // The apartment state must be set before Start; GUI code passes STA.
                if (aps != ApartmentState.Unknown)
                    t.SetApartmentState(aps);
                // Background threads do not keep the process alive once the main thread ends.
                t.IsBackground = true;
                t.Start();
                return t;
            }
            catch (Exception ex)
            {
                MainForm.HandleException(ex);
                return null;
            }
        }
    }
}
