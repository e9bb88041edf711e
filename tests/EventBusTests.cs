/*
 * Checks the shared EventBus through xUnit facts that register subscriber objects, post events and
 * assert what the marked methods recorded. Recorder<T> is the common subscriber: it appends each
 * event it receives to a list, so facts can compare exact sequences. The facts cover when
 * registration takes effect, dispatch by exact runtime type and unregistering. They also cover
 * which methods qualify, null events, registering from inside a handler, and several handlers for
 * one type.
 */
using System.Collections.Generic;
using Xunit;

namespace Lib.Tests
{
    // The bus is one shared instance: each test has its own event types and subscribers.
    public class EventBusTests
    {
        /// <summary>
        /// All facts use this one instance, which is why each fact posts its own nested event types
        /// instead of sharing them.
        /// </summary>
        private readonly EventBus bus = EventBus.GetInstance();

        class Recorder<T>
        {
            public readonly List<T> Received = new List<T>();

            /// <summary>
            /// Even with T as object, the exact-type fact below expects this method to receive none
            /// of the derived or null events.
            /// </summary>
            [EventBusSubscribe]
            public void On(T data) { Received.Add(data); }
        }

        class SubscribeEvent { }

        [Fact]
        public void Register_SubscribesTheObject()
        {
            Recorder<SubscribeEvent> recorder = new Recorder<SubscribeEvent>();
            SubscribeEvent before = new SubscribeEvent(), after = new SubscribeEvent();

            // This is posted before Register, so the assertion expects the recorder to hold only
            // the later event.
            bus.PostEvent(before);
            bus.Register(recorder);
            bus.PostEvent(after);

            Assert.Equal(new[] { after }, recorder.Received);
        }

        class PostA { }
        class PostB { }

        [Fact]
        public void PostEvent_DeliversEachEventToTheMethodOfItsType()
        {
            Recorder<PostA> recordsA = new Recorder<PostA>();
            Recorder<PostB> recordsB = new Recorder<PostB>();
            bus.Register(recordsA);
            bus.Register(recordsB);
            PostA a = new PostA();
            PostB b = new PostB();

            bus.PostEvent(a);
            bus.PostEvent(b);

            Assert.Equal(new[] { a }, recordsA.Received);
            Assert.Equal(new[] { b }, recordsB.Received);
        }

        class UnRegisterEvent { }

        [Fact]
        public void UnRegister_StopsDeliveryToThatObjectOnly()
        {
            Recorder<UnRegisterEvent> gone = new Recorder<UnRegisterEvent>();
            Recorder<UnRegisterEvent> kept = new Recorder<UnRegisterEvent>();
            bus.Register(gone);
            bus.Register(kept);
            UnRegisterEvent e = new UnRegisterEvent();

            // Only gone is unregistered, after both were registered for the same type, so kept's
            // subscription must survive the removal.
            bus.UnRegister(gone);
            bus.PostEvent(e);

            Assert.Empty(gone.Received);
            Assert.Equal(new[] { e }, kept.Received);
        }

        class PickEvent { }

        class PickSubscriber
        {
            public readonly List<string> Called = new List<string>();

            [EventBusSubscribe]
            public void Marked(PickEvent e) { Called.Add("Marked"); }

            /// <summary>
            /// This lacks the attribute, and NonPublic, TwoParameters and NoParameter below each
            /// break another rule, so only Marked may run.
            /// </summary>
            public void Unmarked(PickEvent e) { Called.Add("Unmarked"); }

            [EventBusSubscribe]
            void NonPublic(PickEvent e) { Called.Add("NonPublic"); }

            [EventBusSubscribe]
            public void TwoParameters(PickEvent e, int n) { Called.Add("TwoParameters"); }

            [EventBusSubscribe]
            public void NoParameter() { Called.Add("NoParameter"); }
        }

        [Fact]
        public void Register_PicksOnlyPublicOneParameterMarkedMethods()
        {
            PickSubscriber subscriber = new PickSubscriber();
            bus.Register(subscriber);

            bus.PostEvent(new PickEvent());

            Assert.Equal(new[] { "Marked" }, subscriber.Called);
        }

        class BaseEvent { }
        class DerivedEvent : BaseEvent { }

        [Fact]
        public void PostEvent_MatchesTheExactRuntimeTypeAndIgnoresNull()
        {
            Recorder<BaseEvent> recorder = new Recorder<BaseEvent>();
            Recorder<object> anything = new Recorder<object>();
            bus.Register(recorder);
            bus.Register(anything);

            // DerivedEvent is both a BaseEvent and an object, yet neither recorder may receive it
            // because the fact asserts exact runtime-type matching, and the null post must reach
            // no one.
            bus.PostEvent(new DerivedEvent());
            bus.PostEvent(null);

            Assert.Empty(recorder.Received);
            Assert.Empty(anything.Received);
        }

        class JoinEvent { }

        class Joiner
        {
            public readonly Recorder<JoinEvent> Newcomer = new Recorder<JoinEvent>();

            [EventBusSubscribe]
            public void On(JoinEvent e) { EventBus.GetInstance().Register(Newcomer); }
        }

        [Fact]
        public void PostEvent_ReachesTheRestWhenAHandlerRegistersAnotherSubscriber()
        {
            Joiner joiner = new Joiner();
            Recorder<JoinEvent> rest = new Recorder<JoinEvent>();
            bus.Register(joiner);
            bus.Register(rest);
            JoinEvent e = new JoinEvent();

            bus.PostEvent(e);

            // rest was registered after joiner, so its receiving the event shows that a
            // registration made during dispatch does not stop delivery to later subscribers.
            Assert.Equal(new[] { e }, rest.Received);
            Assert.Empty(joiner.Newcomer.Received);
        }

        class SharedEvent { }

        class TwoMethodSubscriber
        {
            public int Calls;

            [EventBusSubscribe]
            public void First(SharedEvent e) { Calls++; }

            [EventBusSubscribe]
            public void Second(SharedEvent e) { Calls++; }
        }

        [Fact]
        public void PostEvent_CallsTheSecondSubscriberAndSecondMethodOfOneType()
        {
            Recorder<SharedEvent> first = new Recorder<SharedEvent>();
            TwoMethodSubscriber second = new TwoMethodSubscriber();
            bus.Register(first);
            bus.Register(second);

            bus.PostEvent(new SharedEvent());

            Assert.Single(first.Received);
            // One post calls both marked methods on the same object, so Calls reaches 2, while
            // first receives exactly one event.
            Assert.Equal(2, second.Calls);
        }
    }
}
