using System;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Design;
using System.Windows.Forms;

namespace SSISTransferLoginsTask
{
    /// <summary>
    /// The CopyLoginsUI is the user interface class for
    /// the CopyLoginsTask task.
    /// </summary>
    public class CopyLoginsUI : IDtsTaskUI
    {
        
        private TaskHost _TaskHost;
        private IServiceProvider _ServiceProvider;

        public void Delete(IWin32Window parentWindow)
        {

        }

        /// <summary>
        /// GetView returns the System.Windows.Form.ContainerControl
        /// that will be displayed and that the Integration Services
        /// designer will persist.
        /// </summary>
        public ContainerControl GetView()
        {
            CopyLoginsForm view = new CopyLoginsForm(_TaskHost,_ServiceProvider);

            return view;
        }
        
        public void Initialize(TaskHost taskHost, IServiceProvider serviceProvider)
        {
            _TaskHost = taskHost;
            _ServiceProvider = serviceProvider;
        }

        public void New(IWin32Window parentWindow)
        {

        }
    }
}
