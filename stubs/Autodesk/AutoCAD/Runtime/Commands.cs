// Stand-in for the CAD host's API: command registration attributes, the extension-application interface and the progress meter.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPaperSpace = 0x10, NoTileMode = 0x20, NoBlockEditor = 0x40, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// Only the global-name forms exist here; the host's attribute also has constructors that
        /// take a group name and a local name.
        /// </summary>
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Prints the progress of a long task to standard output, about every 10 %.</summary>
    public class ProgressMeter : DisposableWrapper
    {
        string mName = "";
        int mLimit, mPosition, mLastTenth;
        public ProgressMeter() { }
        public void Start(string displayString)
        {
            mName = displayString ?? "";
            mPosition = 0;
            mLastTenth = 0;
            Console.Out.WriteLine(mName);
        }
        public void SetLimit(int max) { mLimit = max; }
        public void MeterProgress()
        {
            mPosition++;
            if (mLimit <= 0) return;
            int tenth = (int)Math.Min(10, 10L * mPosition / mLimit);
            if (tenth > mLastTenth)
            {
                mLastTenth = tenth;
                Console.Out.WriteLine(mName + " " + tenth * 10 + "%");
            }
        }
        public void Stop() { Console.Out.WriteLine(mName + " done"); }
    }
}
