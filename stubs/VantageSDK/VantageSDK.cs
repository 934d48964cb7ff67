// Stand-in for the Vantage sensor service's SDK, which cannot be had here: the members that
// LibVantageProxy uses, plus VantageSensor, the sensor's side, which posts events, sets the world
// volume and says whether the service is found. Every registered interface gets each event posted
// after it registered, in order; Get...Event blocks until the next one and returns null once
// Unregister was called.
using System;
using System.Collections.Generic;
using System.Threading;

namespace VantageSystem
{
	/// <summary>The volume the sensor sees, in world units.</summary>
	public class WorldVolume
	{
		public int xmin, ymin, width, height;
	}

	public interface IScreenDimensions
	{
		WorldVolume WorldVolume { get; }
	}

	/// <summary>The sensor's side of the service.</summary>
	public static class VantageSensor
	{
		private static readonly object Sync = new object();
		private static readonly List<EventQueue> queues = new List<EventQueue>();
		private static WorldVolume volume = new WorldVolume { xmin = -1000, ymin = -1000, width = 2000, height = 2000 };

		/// <summary>Whether FindVantageService finds the service.</summary>
		public static bool ServiceFound { get; set; } = true;

		public static void SetWorldVolume(int xmin, int ymin, int width, int height) {
			lock (Sync) {
				volume = new WorldVolume { xmin = xmin, ymin = ymin, width = width, height = height };
			}
		}

		public static void PostGestureEvent(long timestamp, params VantageGesture.VantageGestureObject[] objects) {
			Post(new VantageGesture.GestureEvent(timestamp, objects));
		}

		public static void PostProximityEvent(long timestamp, params VantageProximity.VantageProximityObject[] objects) {
			Post(new VantageProximity.ProximityEvent(timestamp, objects));
		}

		private static void Post(object e) {
			lock (Sync) {
				foreach (EventQueue queue in queues)
					if (queue.Kind.IsInstanceOfType(e))
						queue.Add(e);
			}
		}

		internal static IScreenDimensions Dimensions {
			get { lock (Sync) return new ScreenDimensions(volume); }
		}

		internal static void Attach(EventQueue queue) {
			lock (Sync) queues.Add(queue);
		}

		internal static void Detach(EventQueue queue) {
			lock (Sync) queues.Remove(queue);
		}

		private class ScreenDimensions : IScreenDimensions
		{
			public ScreenDimensions(WorldVolume volume) { WorldVolume = volume; }
			public WorldVolume WorldVolume { get; private set; }
		}
	}

	/// <summary>What the gesture and proximity interfaces share: finding, registering, the volume.</summary>
	public abstract class VantageIntf
	{
		private readonly EventQueue queue;

		protected VantageIntf(Type kind) { queue = new EventQueue(kind); }

		public bool FindVantageService() { return VantageSensor.ServiceFound; }
		public bool Register() { return queue.Register(); }
		public bool Unregister() { return queue.Unregister(); }
		public IScreenDimensions GetScreenDimensions() { return VantageSensor.Dimensions; }
		protected T Take<T>() where T : class { return queue.Take<T>(); }
	}

	/// <summary>One posted event: its objects, its source and when it happened.</summary>
	public interface ISensorEvent<T>
	{
		T[] objects { get; }
		object source { get; }
		long timestamp { get; }
	}

	public abstract class SensorEvent<T> : ISensorEvent<T>
	{
		protected SensorEvent(long timestamp, T[] objects) {
			this.timestamp = timestamp;
			this.objects = objects;
		}
		public T[] objects { get; private set; }
		public object source { get { return typeof(VantageSensor); } }
		public long timestamp { get; private set; }
	}

	/// <summary>The events of one kind that one registered interface has yet to take.</summary>
	internal class EventQueue
	{
		public readonly Type Kind;
		private readonly Queue<object> events = new Queue<object>();
		private bool registered;

		public EventQueue(Type kind) { Kind = kind; }

		public bool Register() {
			lock (this) {
				if (registered) return false;
				registered = true;
			}
			VantageSensor.Attach(this);
			return true;
		}

		public bool Unregister() {
			lock (this) {
				if (!registered) return false;
				registered = false;
				Monitor.PulseAll(this);
			}
			VantageSensor.Detach(this);
			return true;
		}

		public void Add(object e) {
			lock (this) {
				events.Enqueue(e);
				Monitor.PulseAll(this);
			}
		}

		public T Take<T>() where T : class {
			lock (this) {
				while (registered && events.Count == 0)
					Monitor.Wait(this);
				return registered ? (T)events.Dequeue() : null;
			}
		}
	}
}

namespace VantageGesture
{
	using VantageSystem;

	public enum VantageGestureType
	{
		VANTAGEGESTURETYPE_UNKNOWN = 0,
		VANTAGEGESTURETYPE_HANDOPEN = 1,
		VANTAGEGESTURETYPE_HANDCLOSED = 2,
	}

	public class VantageGestureObject
	{
		public VantageGestureType gesture;
		public long id;
		public int x, y, z, roll, pitch, yaw;
		public uint PositionConfidence, OrientationConfidence, GestureConfidence;
		public int flags, mask;
	}

	public interface IGestureEvent : ISensorEvent<VantageGestureObject> { }

	internal class GestureEvent : SensorEvent<VantageGestureObject>, IGestureEvent
	{
		public GestureEvent(long timestamp, VantageGestureObject[] objects) : base(timestamp, objects) { }
	}

	public class VantageGestureIntf : VantageIntf
	{
		public VantageGestureIntf() : base(typeof(IGestureEvent)) { }
		public IGestureEvent GetGestureEvent() { return Take<IGestureEvent>(); }
	}
}

namespace VantageProximity
{
	using VantageSystem;

	public class VantageProximityObject
	{
		public uint id;
		public int x, y, z;
		public uint width, height;
		public int theta, phi;
		public uint confidence;
		public int index;
		public int flags, mask;
	}

	public interface IProximityEvent : ISensorEvent<VantageProximityObject> { }

	internal class ProximityEvent : SensorEvent<VantageProximityObject>, IProximityEvent
	{
		public ProximityEvent(long timestamp, VantageProximityObject[] objects) : base(timestamp, objects) { }
	}

	public interface IVantageProximityIntf
	{
		bool FindVantageService();
		bool Register();
		bool Unregister();
		IProximityEvent GetProximityEvent();
		IScreenDimensions GetScreenDimensions();
	}

	public class VantageProximityIntf : VantageIntf, IVantageProximityIntf
	{
		public VantageProximityIntf() : base(typeof(IProximityEvent)) { }
		public IProximityEvent GetProximityEvent() { return Take<IProximityEvent>(); }
	}
}
