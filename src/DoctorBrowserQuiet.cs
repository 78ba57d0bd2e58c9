/*
 * Plain data holders for working with a browser's accessibility tree: a node type carrying each
 * element's properties plus callbacks to act on or reread it, and a record of one attempt's
 * process and progress flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DorroLix
{
    internal sealed class BrowserAccessibleNode
    {
        public int Role;
        public int State;
        public string Name="";
        public string Value="";
        public string Description="";
        public string DefaultAction="";
        public Action Invoke;
        public Action Focus;
        public Action<string> SetValue;
        public Func<int> ReadState;
        public Func<string> ReadValue;
        /// <summary>
        /// Read-only reference, so a node's children list is never replaced, only filled.
        /// </summary>
        public readonly List<BrowserAccessibleNode> Children=new List<BrowserAccessibleNode>();
    }
    /// <summary>
    /// Holds one attempt's process ID and start value together with flags marking what was
    /// requested or confirmed.
    /// </summary>
    internal sealed class BrowserAccessibilityAttempt
    {
        internal int Pid;
        internal long Started;
        public bool Requested;
        public bool Confirmed;
        public bool NavigationRequested;
    }
}
