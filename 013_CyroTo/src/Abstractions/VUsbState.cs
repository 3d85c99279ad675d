/*
 * Holds a single virtual USB session: the sn it belongs to and an opaque link object.
 */
using System;

namespace CyroTo.Abstractions
{
    public class VUsbState
    {
        private object state;
        private string sn;
        public object Linker { get => state; }
        /// <summary>
        /// Overwrites any earlier session without checking.
        /// </summary>
        public void Save(string sn, object state)
        {
            this.sn = sn;
            this.state = state;
        }

        /// <summary>
        /// Clears only the link object, so GetParams still returns the old sn.
        /// </summary>
        public object Reset()
        {
           
            var oldState = state;
            state = null;
            return oldState;           
        }

        public bool CheckRunning(string sn)
        {
            // Equals is called on the argument, so passing null throws NullReferenceException.
            return sn.Equals(this.sn) && state != null;
        }

        public void GetParams(out string sn)
        {
            sn = this.sn;
        }
    }
}
