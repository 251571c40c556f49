// Stand-in for the CAD host's API: the status bar and its panes (plain; nothing is shown).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public class Pane
    {
        public Pane() { }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public string Text { get; set; } = "";
    }

    public class PaneCollection : IEnumerable<Pane>
    {
        readonly List<Pane> mPanes = new List<Pane>();
        internal PaneCollection() { }
        public int Count => mPanes.Count;
        public int Add(Pane pane) { mPanes.Add(pane); return mPanes.Count - 1; }
        public void Remove(Pane pane) => mPanes.Remove(pane);
        public IEnumerator<Pane> GetEnumerator() => mPanes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// AutoCAD's status bar also has TrayItems and Update(); this stub has neither.
    /// </summary>
    public class StatusBar
    {
        internal StatusBar() { }
        public PaneCollection Panes { get; } = new PaneCollection();
    }
}
