// Plays the client's part for LibVantageProxy: enables gesture and proximity on a
// CServiceCollection, posts a few events through the sensor stand-in and prints what arrives.
using System;
using System.Threading;
using LibVantageProxy;
using VantageGesture;
using VantageProximity;
using VantageSystem;

class Program : IVantageCallback
{
    /// <summary>
    /// Three counts for the three events posted below, one proximity and two gesture; each callback
    /// call signals once, whatever number of objects it carries.
    /// </summary>
    private readonly CountdownEvent pending = new CountdownEvent(3);

    public void OnGestureEvent(IntPtr source, long timestamp, TGestureObject[] gestureObjects, int gestureObjectsCount)
    {
        foreach (TGestureObject o in gestureObjects)
            Console.WriteLine("gesture   id={0} x={1}px y={2}px open={3}", o.id, o.xInPixel, o.yInPixel, o.isOpen);
        pending.Signal();
    }

    public void OnProximityEvent(IntPtr source, long timestamp, TProximityObject[] proximityObjects, int proximityObjectsCount)
    {
        foreach (TProximityObject o in proximityObjects)
            Console.WriteLine("proximity id={0} x={1}px y={2}px", o.id, o.xInPixel, o.yInPixel);
        pending.Signal();
    }

    static void Main()
    {
        Program client = new Program();
        CServiceCollection services = new CServiceCollection();
        services.EnableGesture(client);
        services.EnableProximity(client);

        // These are the same values the SDK's volume starts with, so the call only makes them
        // explicit; every posted x and y lies within -1000 to 1000.
        VantageSensor.SetWorldVolume(-1000, -1000, 2000, 2000);
        // Events are posted only after both Enable calls because Post delivers only to the queues
        // attached at that moment; an event posted before registration would reach nobody.
        VantageSensor.PostProximityEvent(1, new VantageProximityObject { id = 1, x = -500, y = 500 });
        VantageSensor.PostGestureEvent(2, new VantageGestureObject { id = 1, x = 0, y = 0, gesture = VantageGestureType.VANTAGEGESTURETYPE_HANDOPEN });
        VantageSensor.PostGestureEvent(3, new VantageGestureObject { id = 1, x = 1000, y = 1000, gesture = VantageGestureType.VANTAGEGESTURETYPE_HANDCLOSED });
        // A false Wait after 10 s means fewer than three callback calls arrived; the program still
        // goes on to disable both services.
        if (!client.pending.Wait(TimeSpan.FromSeconds(10)))
            Console.WriteLine("not every event arrived");

        services.DisableGesture(client);
        services.DisableProximity(client);
        Console.WriteLine("gesture and proximity disabled");
    }
}
