/*
 * Exposes a Windows Forms user control to COM hosts as an ActiveX control that hosts a WPF
 * RSWhoWorkspace inside an ElementHost. A COM client first calls InitializeRSWhoControl with a
 * host name, then drives the workspace through the IRsWhoControlActiveX methods. The workspace's
 * selection and checked-node events are forwarded to listener objects the client registers. Nearly
 * every method checks that the workspace exists and otherwise returns an empty string, false, or
 * does nothing, so calls made before initialization or after UninitializeRSWhoControl fall back to
 * empty results. When the window handle is destroyed, the workspace, the listeners and the host
 * are all torn down, and the next InitializeRSWhoControl rebuilds the host. The registration
 * functions add the Control key and the CodeBase value that COM containers use to find and list
 * the control.
 */
using RSWhoControl;
using RSWhoControl.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;

namespace RSWhoActiveX
{
    /// <summary>
    /// Callback a COM client implements to learn the path of the newly selected node. It derives
    /// from IUnknown, so the client is called through its vtable, not through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("856DD299-DA32-4939-9699-8432B6E2FE59")]
    public interface IRSWhoEventListener
    {
        [DispId(1)]
        void OnSelectedNodeChanges(String path);
    }

    /// <summary>
    /// Callback that receives the full set of checked node paths each time that set changes, not
    /// just the paths that were added or removed.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("4E2EDC26-EC31-4033-988E-1F95C0251739")]
    public interface IRSWhoCheckedNodesChangedListener
    {
        [DispId(1)]
        void OnCheckedNodesChanged(string[] paths);
    }

    /// <summary>
    /// Main COM surface of the control. Being dual, it can be called both through the vtable and
    /// late-bound through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("89154623-2635-48C6-A6B0-07BC23343917")]
    public interface IRsWhoControlActiveX
    {
        void LaunchContext(String path);

        String GetBrowseNodePath();

        void AddRSWhoListener(IRSWhoEventListener listener);

        void RemoveRSWhoListener(IRSWhoEventListener listener);

        void SetRsWhoCulture(string culture);

        string GetOnlineNameToSelection();

        string GetClassNameToSelection();

        /// <summary>
        /// Returns false when there is no workspace or the workspace gives back a null value.
        /// </summary>
        bool GetDeviceProperty(string path, string propertyName, out string propertyValue);

        void AddRSWhoCheckedNodesChangedListener(IRSWhoCheckedNodesChangedListener listener);

        void RemoveRSWhoCheckedNodesChangedListener(IRSWhoCheckedNodesChangedListener listener);

        void InitializeRSWhoControl(string hostname);

        void UninitializeRSWhoControl();

        void SetCanMultipleSelected(bool isCanMultipleSelected);

        /// <summary>
        /// On success, count equals the length of the returned array; otherwise count stays 0.
        /// </summary>
        bool GetSelectedNodesProperty(string propertyName, out string[] propertyArray, out int count);

        bool GetDeviceEdsProperty(string path, string propertyName, out string propertyValue);

        void SetCanShowCipSecurityState(bool isCanShowCipSecurityState);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients see no generated class interface, only
    /// IRsWhoControlActiveX as the default interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IRsWhoControlActiveX))]
    [Guid("8A1B9E1E-E5D3-4A31-AF07-300DF8BF76EA")]
    [ProgId("RemoteRSWho.ActiveXControl")]
    public class RemoteRSWhoFormContainer : UserControl, IRsWhoControlActiveX
    {
        /// <summary>
        /// Null until InitializeRSWhoControl and again after UninitializeRSWhoControl; every method
        /// that uses it checks for null first.
        /// </summary>
        private RSWhoWorkspace rsWhoControl;
        private Object clientLock = new Object();
        /// <summary>
        /// Both lists are filled only through the Add methods, which reject null, and are emptied
        /// when the window handle is destroyed.
        /// </summary>
        private List<IRSWhoEventListener> SelectedNodeChangedListeners;
        private List<IRSWhoCheckedNodesChangedListener> CheckedNodesChangedListeners;

        public RemoteRSWhoFormContainer()
        {
            InitializeComponent();
            SelectedNodeChangedListeners = new List<IRSWhoEventListener>();
            CheckedNodesChangedListeners = new List<IRSWhoCheckedNodesChangedListener>();

            // All three handlers are attached once here and survive teardown and rebuild, because
            // they belong to this control rather than to the host or the workspace.
            this.Paint += new PaintEventHandler(RemoteRSWhoFormContainer_Paint);
            this.SizeChanged += new EventHandler(RemoteRSWhoFormContainer_SizeChanged);
            this.HandleDestroyed += new EventHandler(RemoteRSWhoFormContainer_HandleDestroyed);

        }

        /// <summary>
        /// Returns early when the host has been disposed. Otherwise it refreshes the host, asks the
        /// workspace to bring itself into view, and refreshes the host again so that it repaints
        /// after that call.
        /// </summary>
        private void RemoteRSWhoFormContainer_Paint(object sender, PaintEventArgs e)
        {
            if (elementHost1 == null)
                return;
            elementHost1.Refresh();
            if (rsWhoControl != null)
                rsWhoControl.BringIntoView();
            elementHost1.Refresh();
        }

        /// <summary>
        /// Passes the host's current size in pixels to the workspace; nothing is passed before
        /// initialization.
        /// </summary>
        private void RemoteRSWhoFormContainer_SizeChanged(object sender, EventArgs e)
        {
            if (rsWhoControl != null)
                rsWhoControl.SetParentPosition(elementHost1.Width, elementHost1.Height);
        }

        /// <summary>
        /// Tearing down when the window handle goes away leaves elementHost1 and the workspace null
        /// until InitializeRSWhoControl builds them again.
        /// </summary>
        private void RemoteRSWhoFormContainer_HandleDestroyed(object sender, EventArgs e)
        {
            DisposeAllContent();
        }

        /// <summary>
        /// Unhooks the workspace first, so no further events reach listeners, then drops the
        /// listeners and disposes the host. The two collections followed by
        /// WaitForPendingFinalizers force the released objects to be collected and finalized now
        /// rather than at some later point.
        /// </summary>
        private void DisposeAllContent()
        {
            UninitializeRSWhoControl();

            SelectedNodeChangedListeners.Clear();
            CheckedNodesChangedListeners.Clear();

            DisposeElementHost();
            GC.Collect();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }


        private void DisposeElementHost()
        {
            if (elementHost1 != null)
            {
                // Builds a delegate bound to the host instance for the method named
                // childFrameworkElement_SizeChanged. Because delegates compare by target and
                // method, the -= removes a matching subscription from the WPF child. If the host
                // type has no method of that name, CreateDelegate throws.
                System.Windows.FrameworkElement wpfControl = elementHost1.Child as System.Windows.FrameworkElement;
                if (wpfControl != null)
                {
                    System.Windows.SizeChangedEventHandler resizeHandler = (System.Windows.SizeChangedEventHandler)Delegate.CreateDelegate(
                        typeof(System.Windows.SizeChangedEventHandler),
                        elementHost1,
                        "childFrameworkElement_SizeChanged");
                    wpfControl.SizeChanged -= resizeHandler;
                }

                // The host is removed from Controls and its child cleared before disposal. The
                // field is then set to null so that Paint, LaunchContext and
                // InitializeRSWhoControl can see the host is gone.
                this.Controls.Remove(elementHost1);
                elementHost1.Child = null;
                elementHost1.Dispose();
                elementHost1.Parent = null;
                elementHost1 = null;
            }
        }

        /// <summary>
        /// Forwards the workspace's selected path unchanged to every registered listener, in the
        /// order the listeners were added.
        /// </summary>
        private void HandleNodeChange(object o, StringEventArgs pathArg)
        {
            String path = pathArg.Message;
            // The loop goes over a copy of the list, so a listener added or removed during a
            // callback counts from the next change on, and no other listener is skipped.
            IRSWhoEventListener[] listeners = SelectedNodeChangedListeners.ToArray();
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != null)
                    listeners[i].OnSelectedNodeChanges(path);
            }
        }

        private void HandleCheckedNodesChanged(object sender, StringListEventArgs pathListArgs)
        {
            List<string> pathList = pathListArgs.MessageList;
            // Each listener gets its own new array, so a listener that changes its array cannot
            // affect the others; an empty path list yields an empty array.
            IRSWhoCheckedNodesChangedListener[] listeners = CheckedNodesChangedListeners.ToArray();
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != null)
                    listeners[i].OnCheckedNodesChanged(pathList.ToArray());
            }
        }

        [STAThread]
        public void LaunchContext(String path)
        {
            // The height is changed by one and then restored. The size ends up the same, but the
            // host gets a resize pass before navigation. After teardown there is no host to resize.
            if (elementHost1 == null)
                return;
            elementHost1.Height--;
            elementHost1.Height++;

            if (rsWhoControl != null)
                rsWhoControl.LaunchContext(path);
        }


        /// <summary>
        /// Returns an empty string, not null, when there is no workspace.
        /// </summary>
        [STAThread]
        public String GetBrowseNodePath()
        {
            if (rsWhoControl != null)
                return rsWhoControl.GetBrowseNodePath();
            else
                return "";
        }


        /// <summary>
        /// Duplicates are not filtered out: a listener added twice is called twice for each change.
        /// </summary>
        [STAThread]
        public void AddRSWhoListener(IRSWhoEventListener listener)
        {
            if (listener == null)
                return;
            SelectedNodeChangedListeners.Add(listener);
        }

        [STAThread]
        public void RemoveRSWhoListener(IRSWhoEventListener listener)
        {
            if (listener == null)
                return;
            // List.Remove drops only the first occurrence, so a listener added twice needs two
            // removals; removing a listener that is absent does nothing.
            SelectedNodeChangedListeners.Remove(listener);
        }

        [STAThread]
        public void AddRSWhoCheckedNodesChangedListener(IRSWhoCheckedNodesChangedListener listener)
        {
            if (listener == null)
                return;
            CheckedNodesChangedListeners.Add(listener);
        }

        [STAThread]
        public void RemoveRSWhoCheckedNodesChangedListener(IRSWhoCheckedNodesChangedListener listener)
        {
            if (listener == null)
                return;
            CheckedNodesChangedListeners.Remove(listener);
        }

        [STAThread]
        public void SetRsWhoCulture(string culture)
        {
            if (rsWhoControl != null)
                rsWhoControl.SetRsWhoCulture(culture);
        }

        [STAThread]
        public void SetTheme(int theme)
        {
 
        }

        /// <summary>
        /// Like GetClassNameToSelection below, this returns an empty string when there is no
        /// workspace.
        /// </summary>
        public string GetOnlineNameToSelection()
        {
            if (rsWhoControl != null)
                return rsWhoControl.GetOnlineNameToSelection();
            else
                return "";
        }

        public string GetClassNameToSelection()
        {
            if (rsWhoControl != null)
                return rsWhoControl.GetClassNameToSelection();
            else
                return "";
        }

        /// <summary>
        /// A null value from the workspace always yields false, even if the workspace returned
        /// true. Otherwise the workspace's own result is returned with a copy of the value. For
        /// example, if the workspace returns false with the value "x", the caller gets "x" and
        /// false.
        /// </summary>
        public bool GetDeviceProperty(string path, string propertyName, out string propertyValue)
        {
            if (rsWhoControl == null)
            {
                propertyValue = null;
                return false;
            }

            string value;
            bool result = rsWhoControl.GetDeviceProperty(path, propertyName, out value);

            // String.Copy makes a new string instance with the same characters.
            if (value != null)
                propertyValue = String.Copy(value);
            else
            {
                propertyValue = null;
                return false;
            }
            

            return result;
        }

        /// <summary>
        /// Calling this again replaces the workspace, because the old one is first unhooked and
        /// uninitialized. A null or empty host name becomes "localhost".
        /// </summary>
        public void InitializeRSWhoControl(string hostname = "localhost")
        {
            UninitializeRSWhoControl();

            if (hostname == null || hostname == "")
                hostname = "localhost";

            // After the window handle was destroyed the host is built again.
            if (elementHost1 == null)
                InitializeComponent();
            this.SuspendLayout();
            // Reading this.Handle creates the window handle if it does not exist yet, so the
            // workspace always receives a live handle.
            rsWhoControl = new RSWhoWorkspace(hostname);
            rsWhoControl.SetWinformHandle(this.Handle);
            elementHost1.Child = rsWhoControl;
            // ResumeLayout(false) re-enables layout without forcing a layout pass now.
            this.ResumeLayout(false);

            // Sets the initial size here because SizeChanged fires only on later size changes.
            rsWhoControl.SetParentPosition(elementHost1.Width, elementHost1.Height);
            rsWhoControl.SelectedNodeChanged += HandleNodeChange;
            rsWhoControl.CheckedNodesChanged += HandleCheckedNodesChanged;

            // Switches the host from the ControlDark background set by InitializeComponent to
            // Control once the workspace is in place.
            elementHost1.BackColor = System.Drawing.SystemColors.Control;
        }

        /// <summary>
        /// Event handlers are removed before UninitRSWhoWorkSpace runs, so any events raised while
        /// the workspace shuts down are not forwarded. The listeners themselves stay registered.
        /// </summary>
        public void UninitializeRSWhoControl()
        {
            if (rsWhoControl != null)
            {
                rsWhoControl.SelectedNodeChanged -= HandleNodeChange;
                rsWhoControl.CheckedNodesChanged -= HandleCheckedNodesChanged;
                rsWhoControl.UninitRSWhoWorkSpace();
                rsWhoControl = null;
            }
        }

        /// <summary>
        /// Without a workspace the setting is dropped and not remembered for a later
        /// initialization. SetCanShowCipSecurityState below behaves the same way.
        /// </summary>
        public void SetCanMultipleSelected(bool isCanMultipleSelected)
        {
            if (rsWhoControl != null)
                rsWhoControl.CanMultipleSelected = isCanMultipleSelected;
        }

        public void SetCanShowCipSecurityState(bool isShowCipSecurityState)
        {
            if (rsWhoControl != null)
                rsWhoControl.IsShowCipSecurityState = isShowCipSecurityState;
        }

        /// <summary>
        /// The out values are set first so that they are defined even when there is no workspace.
        /// The array is whatever the workspace returns, even when the result is false.
        /// </summary>
        public bool GetSelectedNodesProperty(string propertyName, out string[] propertyArray, out int count)
        {
            propertyArray = null;
            count = 0;
            bool result = false;

            if (rsWhoControl != null)
            {
                result = rsWhoControl.GetSelectedNodesProperty(propertyName, out propertyArray);
                if (result && propertyArray != null)
                    count = propertyArray.Length;
            }

            return result;
        }

        /// <summary>
        /// Same contract as GetDeviceProperty: a null value always means false, and otherwise the
        /// workspace's result comes back with a copied value.
        /// </summary>
        public bool GetDeviceEdsProperty(string path, string propertyName, out string propertyValue)
        {
            if (rsWhoControl == null)
            {
                propertyValue = null;
                return false;
            }

            string value;
            bool result = rsWhoControl.GetDeviceEdsProperty(path, propertyName, out value);

            if (value != null)
                propertyValue = String.Copy(value);
            else
            {
                propertyValue = null;
                return false;
            }

            return result;
        }

        #region COM registration

        /// <summary>
        /// Called during COM registration with a full registry path under HKEY_CLASSES_ROOT. The
        /// prefix is removed so the path can be opened relative to Registry.ClassesRoot.
        /// </summary>
        [ComRegisterFunction()]
        public static void RegisterClass(string key)
        {
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it.
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} key for write access.
            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // And create the 'Control' key.
            k.CreateSubKey("Control").Close();

            // Next create the CodeBase entry - needed if not string named and GACced
            Microsoft.Win32.RegistryKey ip32 = k.OpenSubKey("InprocServer32", true);
            ip32.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            ip32.Close();

            k.Close();
        }

        /// <summary>
        /// Undoes RegisterClass by removing the Control key and the CodeBase value; the false flags
        /// leave missing entries alone.
        /// </summary>
        [ComUnregisterFunction()]
        public static void UnregisterClass(string key)
        {
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it.
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open HKCR\CLSID\{guid} for write access
            Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // Delete the 'Control' key, but don't throw an exception if it does not exist
            k.DeleteSubKey("Control", false);

            // Next open up InprocServer32
            Microsoft.Win32.RegistryKey ip32 = k.OpenSubKey("InprocServer32", true);

            // And delete the CodeBase value, again not throwing if missing
            ip32.DeleteValue("CodeBase", false);
            ip32.Close();

            // Finally close the main key
            k.Close();
        }
        #endregion

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // base.Dispose also disposes child controls still in Controls, including the host if
            // it has not already been torn down.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // elementHost1
            // 
            this.elementHost1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementHost1.BackColor = SystemColors.ControlDark;
            this.elementHost1.Location = new System.Drawing.Point(0, 0);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(150, 150);
            this.elementHost1.TabIndex = 0;
            this.elementHost1.Text = "elementHost1";
            this.elementHost1.Child = null;
            // 
            // RemoteRSWhoFormContainer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.Controls.Add(this.elementHost1);
            this.Name = "RemoteRSWhoFormContainer";
            this.ResumeLayout(false);

        }


        #endregion

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Null after DisposeElementHost until InitializeRSWhoControl calls InitializeComponent
        /// again.
        /// </summary>
        private System.Windows.Forms.Integration.ElementHost elementHost1;
    }

    /// <summary>
    /// A second COM class with its own CLSID and ProgId that exposes the same default interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(RSWhoActiveX.IRsWhoControlActiveX))]
    [Guid("17CBCA60-6A1A-44AD-994C-BF68DE25AEEC")]
    [ProgId("RSWho.ActiveXControl")]
    public class RSWhoFormContianer : RemoteRSWhoFormContainer
    {
        public RSWhoFormContianer()
            : base()
        {
            // Initializes against "localhost" during construction, so this class is ready without
            // an explicit InitializeRSWhoControl call; this also creates the window handle at that
            // point.
            InitializeRSWhoControl();
        }
    }
}
