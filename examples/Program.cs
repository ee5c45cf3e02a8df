using RSWhoActiveX;
using System;
using System.Windows.Forms;

namespace RSWhoHost
{
    /// <summary>
    /// Does the part of a COM container: creates the control behind ProgId RSWho.ActiveXControl,
    /// listens to it, and opens the path given as the first argument.
    /// </summary>
    public class Program : IRSWhoEventListener, IRSWhoCheckedNodesChangedListener
    {
        public void OnSelectedNodeChanges(String path)
        {
            Console.WriteLine("Selected: " + path);
        }

        public void OnCheckedNodesChanged(string[] paths)
        {
            Console.WriteLine("Checked: " + String.Join(", ", paths));
        }

        [STAThread]
        public static void Main(string[] args)
        {
            RSWhoFormContianer control = new RSWhoFormContianer();
            control.Dock = DockStyle.Fill;
            Program listener = new Program();
            control.AddRSWhoListener(listener);
            control.AddRSWhoCheckedNodesChangedListener(listener);
            control.SetCanMultipleSelected(true);
            control.SetCanShowCipSecurityState(true);
            if (args.Length > 0)
                control.LaunchContext(args[0]);

            Form form = new Form();
            form.Text = "RSWho";
            form.Controls.Add(control);
            Application.Run(form);
        }
    }
}
