// Working replacement of the PusherClient library (Pusher websocket protocol client), only the members part 001 calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PusherClient
{
	public class Channel
	{
		private readonly Pusher _pusher;
		private readonly Dictionary<string, List<Action<dynamic>>> _listeners = new Dictionary<string, List<Action<dynamic>>>();
		internal TaskCompletionSource<bool> Subscribed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		public string Name { get; }

		public bool IsSubscribed => Subscribed.Task.Status == TaskStatus.RanToCompletion;

		internal Channel(string name, Pusher pusher)
		{
			Name = name;
			_pusher = pusher;
		}

		/// <summary>Calls the listener with the event's data (a JToken) for each event of that name on this channel.</summary>
		public void Bind(string eventName, Action<dynamic> listener)
		{
			lock (_listeners)
			{
				if (!_listeners.TryGetValue(eventName, out var list))
				{
					_listeners[eventName] = list = new List<Action<dynamic>>();
				}

				list.Add(listener);
			}
		}

		public void UnbindAll()
		{
			lock (_listeners)
			{
				_listeners.Clear();
			}
		}

		public void Unsubscribe()
		{
			_pusher.Unsubscribe(this);
		}

		internal void ResetSubscription()
		{
			Subscribed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		internal void Emit(string eventName, object data)
		{
			Action<dynamic>[] listeners;
			lock (_listeners)
			{
				if (!_listeners.TryGetValue(eventName, out var list))
				{
					return;
				}

				listeners = list.ToArray();
			}

			foreach (var listener in listeners)
			{
				listener(data);
			}
		}
	}
}
