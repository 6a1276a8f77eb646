/*
 * Plain stand-in for the CAD host: the session, add-in and viewport types of its API
 * (Bentley.MstnPlatformNET) that the add-in calls, written from those calls. The session holds the
 * active design file; key-ins go to the host's own key-in handlers (HostKeyins.cs); undo groups
 * bound the steps that UNDO and REDO revert and reapply.
 */
using System;
using Bentley.DgnPlatformNET;
using CadHost;

namespace Bentley.MstnPlatformNET
{
    public sealed class Session
    {
        private static readonly Session s_instance = new Session();
        private int m_undoDepth;

        internal DgnFile ActiveFile;

        public static Session Instance { get { return s_instance; } }

        public DgnFile GetActiveDgnFile() { return ActiveFile; }

        public DgnModel GetActiveDgnModel() { return ActiveFile == null ? null : ActiveFile.Model(ActiveFile.ActiveModel); }

        public void Keyin(string keyin) { HostKeyins.Run(keyin); }

        /// <summary>Changes until the matching EndUndoGroup form one undo step.</summary>
        public void StartUndoGroup()
        {
            EndStep();
            m_undoDepth++;
        }

        public void EndUndoGroup()
        {
            if (m_undoDepth > 0 && --m_undoDepth == 0) EndStep();
        }

        /// <summary>Closes the current undo step unless a group is open; the host calls it when it goes idle.</summary>
        internal void EndStep()
        {
            if (m_undoDepth == 0 && ActiveFile != null) ActiveFile.StepOpen = false;
        }

        /// <summary>Opens a design as the active file: 0 on success.</summary>
        public int NewDesignFile(string path)
        {
            try
            {
                ActiveFile = DgnFile.Open(System.IO.Path.GetFullPath(path));
                m_undoDepth = 0;
                Console.WriteLine("host: opened " + ActiveFile.Path);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("host: cannot open " + path + ": " + ex.Message);
                return 1;
            }
        }

        public void CloseDesignFile()
        {
            ActiveFile = null;
            Console.WriteLine("host: design file closed");
        }

        public static Viewport GetActiveViewport()
        {
            return s_instance.ActiveFile == null ? null : new Viewport(s_instance.ActiveFile, 0);
        }
    }

    public sealed class Viewport
    {
        private readonly DgnFile m_file;
        private readonly int m_index;
        internal Viewport(DgnFile file, int index) { m_file = file; m_index = index; }

        public ViewInformation GetViewInformation()
        {
            ViewData view = m_file.Data.Views[m_index];
            view.RootModel = m_file.ActiveModel;
            return new ViewInformation(view);
        }
    }

    public abstract class AddIn
    {
        public class UnloadedEventArgs : EventArgs { }

        protected AddIn(IntPtr mdlDescriptor) { }

        protected abstract int Run(string[] commandLine);

        protected virtual void OnUnloaded(UnloadedEventArgs eventArgs) { }

        internal int Load(string[] commandLine) { return Run(commandLine); }
        internal void Unload() { OnUnloaded(new UnloadedEventArgs()); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
    }
}

namespace Bentley.MstnPlatformNET.InteropServices
{
    public static class Utilities
    {
        private static readonly Bentley.Interop.MicroStationDGN.Application s_app = new Bentley.Interop.MicroStationDGN.Application();

        public static Bentley.Interop.MicroStationDGN.Application ComApp { get { return s_app; } }
    }
}
