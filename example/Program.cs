/*
 * Registers a Greeter on the shared bus, posts two greetings for its marked OnGreeting method,
 * unregisters it, then posts a third greeting.
 */
using System;
using Lib;

EventBus bus = EventBus.GetInstance();
Greeter greeter = new Greeter();

bus.Register(greeter);
bus.PostEvent(new Greeting("hello"));
bus.PostEvent(new Greeting("world"));
bus.UnRegister(greeter);
bus.PostEvent(new Greeting("after UnRegister"));
Console.WriteLine("done");

public record Greeting(string Text);

public class Greeter
{
    [EventBusSubscribe]
    public void OnGreeting(Greeting greeting)
    {
        Console.WriteLine("delivered: " + greeting.Text);
    }
}
