/*
 * Launches the test executable directly when the registry shows a .NET Framework above "4.0".
 * Otherwise it asks the user, downloads the installer from the FrameworkUrl app setting into the
 * temp folder, installs it, and launches the executable only if both steps succeed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace Telnolia.AutoUpgrade.Framework
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (!FrameworkHelper.GetDotNetVersion("4.0"))
            {
                DialogResult dr = MessageBox.Show("当前缺少运行环境，是否进行安装！\r\n\r\n安装完成后将自动启动软件","提示", MessageBoxButtons.YesNo);
                if (dr == DialogResult.No)
                    return;
                string exeName = Path.Combine(Path.GetTempPath(), "ndp48-x86-x64-allos-enu.exe");
                // && short-circuits, so a failed download skips installation, and a failed install
                // ends Main without a message or a launch.
                bool installationResults = FrameworkHelper.DownloadFramework(ConfigurationManager.AppSettings["FrameworkUrl"], exeName)
                    && FrameworkHelper.InstallFramework(exeName);
                if (installationResults)
                {
                    System.Diagnostics.Process.Start("Telnolia.AutoUpgrade.Core.Test.exe");
                }
            }
            else
            {
                System.Diagnostics.Process.Start("Telnolia.AutoUpgrade.Core.Test.exe");
            }
        }
    }
}
