/*
 * Marks a public one-parameter method as a handler for Register to find.
 */
using System;

namespace Lib
{
    /**
    * 用在订阅方法上.
    */
    sealed public class EventBusSubscribe : Attribute
    {
        public EventBusSubscribe()
        {
        }
    }
}
