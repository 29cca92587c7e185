using System;
using System.ComponentModel;

namespace taltarex.Tools
{
    public delegate void GenericEventHandler();
    public delegate void GenericEventHandler<T>(T arg);
    public delegate void GenericEventHandler<T1, T2>(T1 arg1, T2 arg2);
    public delegate void GenericEventHandler<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);

    /// <summary>
    /// Raises an event only when it has subscribers; the handler is read once by the caller, so
    /// an unsubscribe on another thread cannot turn it null between the check and the call.
    /// </summary>
    public static class EventsHelper
    {
        public static void Raise(this GenericEventHandler handler)
        {
            if (handler != null) handler();
        }

        public static void Raise<T>(this GenericEventHandler<T> handler, T arg)
        {
            if (handler != null) handler(arg);
        }

        public static void Raise<T1, T2>(this GenericEventHandler<T1, T2> handler, T1 arg1, T2 arg2)
        {
            if (handler != null) handler(arg1, arg2);
        }

        public static void Raise<T1, T2, T3>(this GenericEventHandler<T1, T2, T3> handler, T1 arg1, T2 arg2, T3 arg3)
        {
            if (handler != null) handler(arg1, arg2, arg3);
        }

        public static void Raise(this EventHandler handler, object sender, EventArgs e)
        {
            if (handler != null) handler(sender, e);
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T e)
        {
            if (handler != null) handler(sender, e);
        }

        public static void Raise(this PropertyChangedEventHandler handler, object sender, PropertyChangedEventArgs e)
        {
            if (handler != null) handler(sender, e);
        }
    }
}
