/*
 * Tracks virtual serial port sessions keyed by sn; each entry holds an opaque link object plus the
 * port and packaging settings it was saved with. Save registers a session and refuses a second one
 * for the same key. Reset hands back the link object and drops the entry, which is what lets Save
 * accept that sn again. CheckRunning and GetParams only read entries and never throw for an
 * unknown sn.
 */
using System;
using System.Collections.Generic;

namespace CyroTo.Abstractions
{
    public class VPortState
    {
        /// <summary>
        /// Running is true only while the stored link object is non-null, so an entry saved with a
        /// null state already reports false.
        /// </summary>
        class InnerVPortState 
        {
            private object state;
            private string comName;
            private bool isSyncBaudRate;
            private bool isModem;
            private readonly bool packageEnable;
            private readonly string packageLength;
            private readonly string packageTime;

            public bool Running { get => state != null; }
            public object Linker { get => state; }
            public string ComName { get => comName;}
            public bool IsSyncBaudRate { get => isSyncBaudRate;}
            public bool IsModem { get => isModem; }
            public bool PackageEnable { get => packageEnable; }
            public string PackageLength { get => packageLength; }
            public string PackageTime { get => packageTime; }
            public InnerVPortState(object state, string comName, bool isSyncBaudRate, bool isModem, bool packageEnable, string packageLength, string packageTime)
            {
                this.state = state;
                this.comName = comName;
                this.isSyncBaudRate = isSyncBaudRate;
                this.isModem = isModem;
                this.packageEnable = packageEnable;
                this.packageLength = packageLength;
                this.packageTime = packageTime;
            }

            /// <summary>
            /// Nulls the link object and returns the previous one; a second call returns null.
            /// </summary>
            public object Reset()
            {
                var oldState = state;
                state = null;
                return oldState;
            }
        }

        private Dictionary<string, InnerVPortState> vPortStateDict = new Dictionary<string, InnerVPortState>();

        /// <summary>
        /// Throws if the sn already has an entry, even one whose link object is null, so Reset(sn)
        /// must come first to replace it. A null sn makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public void Save(string sn, object state, string comName, bool isSyncBaudRate, bool isModem, bool packageEnable, string packageLength, string packageTime)
        {
            var key = sn;

            if (vPortStateDict.TryGetValue(key, out var value))
            {
                throw new Exception("VPortState can not save muti state by sn.");
            }

            vPortStateDict.Add(key, new InnerVPortState(state, comName, isSyncBaudRate, isModem, packageEnable, packageLength, packageTime));
        }

        /// <summary>
        /// Throws when the sn is unknown, so calling Reset twice in a row for one sn fails on the
        /// second call.
        /// </summary>
        public object Reset(string sn)
        {
            var key = sn;

            if (vPortStateDict.TryGetValue(key, out var value))
            {
                var oldState = value.Reset();
                // Removing the entry is what lets Save accept the same sn again.
                vPortStateDict.Remove(key);
                return oldState;
            }
            else
            {
                throw new Exception("VPortState can not find sn.");
            }
        }

        /// <summary>
        /// Unlike Reset, an unknown sn returns false instead of throwing.
        /// </summary>
        public bool CheckRunning(string sn)
        {
            var key = sn;

            if (vPortStateDict.TryGetValue(key, out var value))
                return value.Running;
            return false;
        }

        /// <summary>
        /// For an unknown sn every out value is null or false, which looks the same as a saved
        /// session whose settings are all null or false.
        /// </summary>
        public void GetParams(string sn, out string comName, out bool isSyncBaudRate, out bool isModem, out bool packageEnable, out string packageLength, out string packageTime)
        {
            var key = sn;
            if (vPortStateDict.TryGetValue(key, out var vPortState))
            {
                comName = vPortState.ComName;
                isSyncBaudRate = vPortState.IsSyncBaudRate;
                isModem = vPortState.IsModem;
                packageEnable = vPortState.PackageEnable;
                packageLength = vPortState.PackageLength;
                packageTime = vPortState.PackageTime;
            }
            else
            {
                comName = null;
                isSyncBaudRate = false;
                isModem = false;

                packageEnable = false;
                packageLength = null;
                packageTime = null;
            }
        }
    }
}
