/*
 * Keeps one serial string and one opaque object: Save sets both, Reset clears only the object and
 * returns it, and CheckRunning needs a matching serial and a non-null object.
 */
using System;

namespace CyroTo.Abstractions
{
    public class VNetAdpState
    {
        private object state = null;
        private string sn;

        public object Linker => state;


        public void Save(string sn, object state)
        {
            this.sn = sn;
            this.state = state;
        }

        public object Reset()
        {
            var t = state;
            this.state = null;
            return t;
        }

        public bool CheckRunning(string sn) => sn.Equals(this.sn) && state != null;

        public void GetParams(out string sn)
        {
            sn = this.sn;
        }
    }

}
