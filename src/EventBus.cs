/*
 * Delivers posted objects to public methods marked with EventBusSubscribe on registered objects,
 * matching the exact runtime type of the posted object to the method's single parameter type.
 * Register scans a target's methods into per-type chains, each keyed by subscriber object.
 * PostEvent finds the chains for the data's type and invokes every stored method with the data.
 * UnRegister drops the target from all chains, and one shared instance is reached through
 * GetInstance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace Lib
{

    /**
    * 事件总线
    */
    sealed public class EventBus
    {

        /// <summary>
        /// Maps a handler's parameter type to its chains; the first subscription to a type creates
        /// the list with one chain, and later subscriptions are inserted into it.
        /// </summary>
        private readonly Dictionary<Type, List<Chain>> _chains = new Dictionary<Type, List<Chain>>();

        static class Instance
        {
            /// <summary>
            /// The private constructor leaves this field as the only instance.
            /// </summary>
            private static readonly EventBus Inst = new EventBus();

            public static EventBus GetInstance()
            {
                return Inst;
            }
        }

        public static EventBus GetInstance()
        {
            return Instance.GetInstance();
        }

	private EventBus() { }

        private void Scan(object obj)
        {
	    // GetMethods without binding flags returns public methods only, so non-public handlers are
	    // not found.
	    MethodInfo[] methodInfos = obj.GetType().GetMethods();

            foreach (MethodInfo methodInfo in methodInfos)
            {
		object[] attrs = methodInfo.GetCustomAttributes(typeof(EventBusSubscribe), true);
		if (attrs.Length <= 0)
                {
                    continue;
                }

		ParameterInfo[] parameterInfos = methodInfo.GetParameters();
                // Methods with zero or several parameters are skipped, since PostEvent passes
                // exactly one argument.
                if (parameterInfos.Length != 1)
                {
                    continue;
                }

		// 构建chain
		ParameterInfo param = parameterInfos[0];
		Type type = param.ParameterType;
		List<Chain> chains;
                if (!_chains.TryGetValue(type, out chains))
                {
                    chains = new List<Chain>{new Chain(obj, methodInfo)};
                    _chains[type] = chains;
                    continue;
                }

                // Registering the same object twice appends the method again, so it then runs
                // twice for each event.
                foreach (Chain chain in chains)
                {
                    chain.Insert(obj, methodInfo);
                }
            }
        }

        public void PostEvent(object data)
        {
            if (data == null)
                return;

            // Lookup uses the exact runtime type, so posting a string reaches only handlers taking
            // string, not those taking object.
            if (_chains.TryGetValue(data.GetType(), out List<Chain> chains))
            {
                foreach (Chain chain in chains)
                {
                    chain.PostEvent(data);
                }
            }
        }

        private void Remove(object target)
        {
            // Emptied chains stay in the dictionary, and a later Register for that type inserts
            // into them.
            foreach (KeyValuePair<Type, List<Chain>> kvp in _chains)
            {
                foreach (Chain chain in kvp.Value)
                {
                    chain.Remove(target);
                }
            }
        }

        public void UnRegister(object target)
        {
            Remove(target);
        }

        public void Register(object target)
        {
            Scan(target);
        }

        class Chain
        {
            /// <summary>
            /// Keyed by subscriber object, so removal follows that object's equality; each list
            /// keeps the order of registration.
            /// </summary>
            private readonly Dictionary<object, List<MethodInfo>> methods;

            public Chain(object key, MethodInfo value)
            {
                methods = new Dictionary<object, List<MethodInfo>> { [key] = new List<MethodInfo> { value } };
            }

            public void Insert(object key, MethodInfo value)
            {
                if (methods.TryGetValue(key, out List<MethodInfo> methodInfos))
                {
                    methodInfos.Add(value);
                }
                else
                {
                    methods[key] = new List<MethodInfo> { value };
                }
            }

            public void Remove(object key)
            {
                methods.Remove(key);
            }

            public void PostEvent(object data)
            {
                object[] parameters = new object[] { data };
                // Delivery walks copies taken at post time, so a handler may subscribe or
                // unsubscribe; that takes effect from the next event.
                foreach (KeyValuePair<object, List<MethodInfo>> kvp in methods.ToArray())
                {
                    foreach (MethodInfo method in kvp.Value.ToArray())
                    {
                        // A handler's exception comes out wrapped in TargetInvocationException and
                        // stops delivery to the remaining handlers.
                        method.Invoke(kvp.Key, parameters);
                    }
                }
            }
        }
    }
}
