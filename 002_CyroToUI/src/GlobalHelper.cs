/*
 * Holds process-wide UI state behind one lazily created instance: the dependency injection host, a
 * table of named on/off switches and the name of the current plugin. Each public switch call runs
 * a lock-guarded core method on one shared dictionary, then logs the names and outcome at debug
 * level. Setting and closing report whether the state actually changed, so a caller can use a
 * switch as a guard against starting the same work twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyroTo.DependencyInjection;

namespace CyroTo.UI
{
    public class GlobalHelper
    {
        private GlobalHelper()
        {
            AutofacContainerHost = new AutofacContainerHost();
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once even under concurrent first
        /// access, and the private constructor keeps Default the only instance.
        /// </summary>
        private static Lazy<GlobalHelper> lazy = new Lazy<GlobalHelper>(() => new GlobalHelper());
        public static GlobalHelper Default => lazy.Value;

        public AutofacContainerHost AutofacContainerHost { get; }

        #region config switch

        private object switchesLock = new object();
        IDictionary<string, bool> switches = new Dictionary<string, bool>();
        public bool CheckSwitch(params string[] names)
        {
            var result = CheckSwitchCore(names);
            AutofacContainerHost.Logger.Debug($"CheckSwitch {string.Join(",", names)} {result}");
            return result;
        }

        public bool SetSwitch(string name)
        {
            var result = SetSwitchCore(name);
            AutofacContainerHost.Logger.Debug($"SetSwitch {name} {result}");
            return result;
        }

        public bool CloseSwitch(string name)
        {
            var result = CloseSwitchCore(name);
            AutofacContainerHost.Logger.Debug($"CloseSwitch {name} {result}");
            return result;
        }

        /// <summary>
        /// Returns true if any listed name is on; missing names count as off, and an empty list
        /// gives false. Example: A on and B unset gives true.
        /// </summary>
        private bool CheckSwitchCore(params string[] names)
        {
            lock (switchesLock)
            {
                var result = false;
                foreach (var name in names)
                {
                    if (switches.TryGetValue(name, out var v))
                    {
                        result = result || v;
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Returns true only when the switch goes from off or unset to on; setting a switch that is
        /// already on returns false and changes nothing.
        /// </summary>
        private bool SetSwitchCore(string name)
        {
            lock (switchesLock)
            {
                if (switches.TryGetValue(name, out var v))
                {
                    if (v)
                    {
                        return false;
                    }
                    else
                    {
                        switches[name] = true;
                        return true;
                    }
                }
                else
                {
                    switches.Add(name, true);
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns false only when the switch is already off; an unset name returns true without
        /// adding an entry.
        /// </summary>
        private bool CloseSwitchCore(string name)
        {
            lock (switchesLock)
            {
                if (switches.TryGetValue(name, out var v))
                {
                    if (!v)
                    {
                        return false;
                    }
                    else
                    {
                        switches[name] = false;
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// 判断是否可以结束主窗口
        /// </summary>
        /// <returns></returns>
        public bool CanMainFormClose()
        {
            // The window may close only while none of the four transfer switches is on.
            return !Default.CheckSwitch(
                    CyroTo.UI.GlobalConstant.VPCAP_TRANS_SWITCH,
                    CyroTo.UI.GlobalConstant.VS1_TRANS_SWITCH,
                    CyroTo.UI.GlobalConstant.VS2_TRANS_SWITCH,
                    CyroTo.UI.GlobalConstant.VUSB_TRANS_SWITCH
               );
        }

        #endregion

        #region current plugin

        private object currentPlugNameLocker = new object();

        private string currentPlugName;
        public string GetCurrentPlugin()
        {
            return currentPlugName;
        }

        public void SetCurrentPlugin(string name)
        {
            lock (currentPlugNameLocker)
            {
                currentPlugName = name;
            }
        }

        #endregion
    }
}
