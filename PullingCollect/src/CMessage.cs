namespace PullingCollect
{
	/// <summary>
	/// A bus message with a value: serialises to {"msg": ..., "val": ...}.
	/// </summary>
	public class CMessage<TMsg, TVal>
	{
		public TMsg msg;
		public TVal val;

		public CMessage(TMsg msg, TVal val)
		{
			this.msg = msg;
			this.val = val;
		}
	}

	/// <summary>
	/// A bus message with a key and a value, as "settings_set" takes: {"msg": ..., "key": ..., "val": ...}.
	/// </summary>
	public class CMessage<TMsg, TKey, TVal>
	{
		public TMsg msg;
		public TKey key;
		public TVal val;

		public CMessage(TMsg msg, TKey key, TVal val)
		{
			this.msg = msg;
			this.key = key;
			this.val = val;
		}
	}
}
