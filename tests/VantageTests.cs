/*
 * Drives the Vantage proxy with events posted through VantageSensor and checks what reaches
 * callbacks registered on a CServiceCollection. Recorder callbacks push each object they receive
 * into blocking queues, and Next waits on those queues, so the tests work whichever thread
 * delivers the events. The tests cover several things: conversion of world coordinates and raw
 * flags into screen pixels and typed enums, delivery to more than one callback, callbacks removing
 * themselves while handling an event, and the service stopping with its last callback.
 * VantageSensor.ServiceFound is static, so the test that clears it sets it back in a finally
 * block.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using LibVantageProxy;
using VantageGesture;
using VantageProximity;
using VantageSystem;
using Xunit;

namespace Tests
{
    public class VantageTests
    {
        /// <summary>
        /// Collects every gesture and proximity object it receives, in arrival order, for the test
        /// thread to take.
        /// </summary>
        private class Recorder : IVantageCallback
        {
            public readonly BlockingCollection<TGestureObject> Gestures = new BlockingCollection<TGestureObject>();
            public readonly BlockingCollection<TProximityObject> Proximities = new BlockingCollection<TProximityObject>();

            public void OnGestureEvent(IntPtr source, long timestamp, TGestureObject[] gestureObjects, int gestureObjectsCount)
            {
                // Only the first gestureObjectsCount entries are copied, so any extra array slots
                // are ignored.
                for (int i = 0; i < gestureObjectsCount; i++) Gestures.Add(gestureObjects[i]);
            }

            public void OnProximityEvent(IntPtr source, long timestamp, TProximityObject[] proximityObjects, int proximityObjectsCount)
            {
                for (int i = 0; i < proximityObjectsCount; i++) Proximities.Add(proximityObjects[i]);
            }
        }

        /// <summary>
        /// Runs the supplied action on each proximity event; the tests use it to unregister the
        /// callback from inside its own handler.
        /// </summary>
        private class Remover : IVantageCallback
        {
            public Action OnProximity;
            public void OnGestureEvent(IntPtr source, long timestamp, TGestureObject[] gestureObjects, int gestureObjectsCount) { }
            public void OnProximityEvent(IntPtr source, long timestamp, TProximityObject[] proximityObjects, int proximityObjectsCount) { OnProximity(); }
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            T item;
            // A five-second limit turns a lost event into a test failure instead of a hang.
            Assert.True(events.TryTake(out item, TimeSpan.FromSeconds(5)), "no event arrived");
            return item;
        }

        [Fact]
        public void EventsReachEveryEnabledCallbackInPixels()
        {
            System.Drawing.Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            VantageSensor.ServiceFound = true;
            // The assertions below fix the mapping. World x -1000 lands on pixel 0 and 1000 on the
            // full screen width. World y 500 lands on pixel 0 and -500 on the full height, so y
            // runs opposite to screen y.
            VantageSensor.SetWorldVolume(-1000, -500, 2000, 1000);
            CServiceCollection services = new CServiceCollection();
            Recorder first = new Recorder(), second = new Recorder();
            services.EnableGesture(first);
            services.EnableGesture(second);
            services.EnableProximity(first);
            services.EnableProximity(second);
            try
            {
                // Posting (0,0) should land at the screen centre, and raw flag 1 should surface as
                // GESTUREEVENTF_INXYSCREENBNDS.
                VantageSensor.PostGestureEvent(1, new VantageGestureObject { id = 7, x = 0, y = 0, gesture = VantageGestureType.VANTAGEGESTURETYPE_HANDOPEN, flags = 1 });
                VantageSensor.PostGestureEvent(2, new VantageGestureObject { id = 8, x = -1000, y = 500, gesture = VantageGestureType.VANTAGEGESTURETYPE_HANDCLOSED });
                // The opposite world corner is expected at (width, height), and raw mask 2 as
                // PROXIMITYEVENTF_POSITIONINFO.
                VantageSensor.PostProximityEvent(3, new VantageProximityObject { id = 9, x = 1000, y = -500, mask = 2 });

                // Both recorders must get all three events, in the posted order for gestures.
                foreach (Recorder recorder in new[] { first, second })
                {
                    TGestureObject open = Next(recorder.Gestures), closed = Next(recorder.Gestures);
                    Assert.Equal(7, open.id);
                    Assert.True(open.isOpen);
                    Assert.Equal(screen.Width / 2, open.xInPixel);
                    Assert.Equal(screen.Height / 2, open.yInPixel);
                    Assert.Equal(TGestureFlags.GESTUREEVENTF_INXYSCREENBNDS, open.flags);
                    Assert.Equal(8, closed.id);
                    Assert.False(closed.isOpen);
                    Assert.Equal(0, closed.xInPixel);
                    Assert.Equal(0, closed.yInPixel);

                    TProximityObject near = Next(recorder.Proximities);
                    Assert.Equal(9u, near.id);
                    Assert.Equal(screen.Width, near.xInPixel);
                    Assert.Equal(screen.Height, near.yInPixel);
                    Assert.Equal(TProximityMask.PROXIMITYEVENTF_POSITIONINFO, near.mask);
                }
            }
            finally
            {
                // Unregistering in finally keeps these recorders from receiving events posted by
                // later tests.
                services.DisableGesture(first);
                services.DisableGesture(second);
                services.DisableProximity(first);
                services.DisableProximity(second);
            }
        }

        [Fact]
        public void CallbacksCanLeaveFromTheirOwnHandlers()
        {
            VantageSensor.ServiceFound = true;
            CServiceCollection services = new CServiceCollection();
            // The first leaves before the last has the event; the last leaving stops the service.
            Remover first = new Remover(), last = new Remover();
            ManualResetEventSlim removed = new ManualResetEventSlim();
            // Each handler disables itself while the event is still being dispatched, so dispatch
            // has to cope with the callback list shrinking under it.
            first.OnProximity = () => services.DisableProximity(first);
            last.OnProximity = () => { services.DisableProximity(last); removed.Set(); };
            services.EnableProximity(first);
            services.EnableProximity(last);
            VantageSensor.PostProximityEvent(1, new VantageProximityObject { id = 1 });
            // The wait succeeds only if the last callback still received the event after the first
            // one had left.
            Assert.True(removed.Wait(TimeSpan.FromSeconds(1.5)), "the last callback did not leave");
            // Started again for the next callback.
            Recorder recorder = new Recorder();
            // The previous test step left no callbacks, so this enable has to start the service
            // again, with ServiceFound true.
            services.EnableProximity(recorder);
            VantageSensor.PostProximityEvent(2, new VantageProximityObject { id = 2 });
            Assert.Equal(2u, Next(recorder.Proximities).id);
            services.DisableProximity(recorder);
        }

        [Fact]
        public void DisablingTheLastCallbackStopsTheServiceAndEnablingNeedsTheService()
        {
            VantageSensor.ServiceFound = true;
            CServiceCollection services = new CServiceCollection();
            Recorder first = new Recorder(), second = new Recorder();
            services.EnableGesture(first);
            services.EnableGesture(second);
            services.DisableGesture(first);
            // Disabling a callback that is no longer registered throws ArgumentException.
            Assert.Throws<ArgumentException>(() => services.DisableGesture(first));
            services.DisableGesture(second);

            // The service stopped, so the next callback has to start it again, and it is not found.
            VantageSensor.ServiceFound = false;
            try
            {
                // With no callbacks left and ServiceFound false, enabling throws exactly
                // Exception, since Assert.Throws does not accept subclasses.
                Assert.Throws<Exception>(() => services.EnableGesture(first));
                Assert.Throws<Exception>(() => services.EnableProximity(first));
                // first was never registered for proximity, so this is rejected with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => services.DisableProximity(first));
            }
            finally
            {
                // Resetting the static flag keeps later tests from seeing the service as missing.
                VantageSensor.ServiceFound = true;
            }
        }
    }
}
