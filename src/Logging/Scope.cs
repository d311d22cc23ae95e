/*
 * Minimal scope returned by Logger.BeginScope; it keeps the state, but disposing it has no effect.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Logging
{
    public class Scope : IDisposable
    {
        public object State { get; }

        public Scope(object state)
        {
            State = state;
        }

        public void Dispose()
        {
            // no-op
        }
    }
}
