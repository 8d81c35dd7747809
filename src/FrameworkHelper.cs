/*
 * Checks which .NET Framework versions the HKLM registry records, downloads an installer over HTTP
 * to a file, and runs it hidden with its output redirected before deleting it. InstallFramework
 * chains these steps: it runs the installer through RunCmd, removes the file with DelFile, then
 * re-reads the registry through the string overload of GetDotNetVersion. Success is therefore
 * judged by the registry state afterwards, not by the installer's output. All members are static
 * and share no state.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;

namespace Telnolia.AutoUpgrade.Framework
{
    public static class FrameworkHelper
    {

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="path"></param>
        public static void DelFile(string path)
        {
            // Any exception, such as a locked or access-denied file, is swallowed, so callers get
            // no signal whether the delete happened.
            try
            {
                if (File.Exists(path))
                {
                    FileAttributes att = File.GetAttributes(path);
                    if (att == FileAttributes.Directory)
                    {
                        Directory.Delete(path, true);
                    }
                    else
                    {
                        File.Delete(path);
                    }
                    File.Delete(path);
                }
            }
            catch (Exception){}
        }

        /// <summary>
        /// 获取.Net framework版本
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool GetDotNetVersion(int version)
        {
            // Reads the numeric Release value of each subkey under the v4 Full key and gives true
            // if any one of them is at least version, e.g. releases 100 and 300 against version
            // 200 give true. A missing key or a Release that is not an int ends in the catch and
            // returns false.
            try
            {
                bool isInstalled = false;
                using (var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        //获取.NET framework的Release值（值越大，所装的version越新）  
                        int release = (int)versionKey.GetValue("Release", 0);
                        Console.WriteLine(".NET Framework版本：" + release);
                        if (release >= version)
                        {
                            isInstalled = true;
                        }
                        versionKey.Close();
                    }
                }
                return isInstalled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取.Net framework版本
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool GetDotNetVersion(string version)
        {
            // Starts at "0" so any real version string such as "2.0.50727" compares greater, while
            // an empty Version never replaces it because Compare("", "0") is negative.
            string releaseMax = "0";
            // Unlike the int overload there is no try/catch here, so a missing NDP key or a
            // Version value that is not a string throws to the caller.
            using (var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    if (versionKeyName.StartsWith("v"))
                    {
                        RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        //获取.NET framework的Release值（值越大，所装的version越新） 
                        string release = (string)versionKey.GetValue("Version", "");

                        Debug.WriteLine(".NET Framework版本：" + release);
                        Console.WriteLine(".NET Framework版本：" + release);

                        // The comparison is textual, character by character: "4.8.04084" beats
                        // "3.5.30729" at the first character.
                        if (String.Compare(release,releaseMax) > 0)
                        {
                            releaseMax = release;
                        }
                        // A v-key with no Version value of its own is searched one level deeper,
                        // taking the highest Version among its child keys.
                        if (release == "")
                        {
                            string[] names = versionKey.GetSubKeyNames();
                            foreach (var name in names)
                            {
                                RegistryKey versionSubKey = versionKey.OpenSubKey(name);
                                
                                release = (string)versionSubKey.GetValue("Version", "");
                                Console.WriteLine(".NET Framework版本：" + release);

                                if (String.Compare(release, releaseMax) > 0)
                                {
                                    releaseMax = release;
                                }
                                versionSubKey.Close();
                            }
                        }
                        versionKey.Close();
                    }
                }
            }
            Console.WriteLine(".NET Framework版本：" + releaseMax + "     " + version);
            // Strictly greater: a releaseMax of exactly "4.0" returns false, while "4.0.30319"
            // returns true because it extends "4.0".
            if (String.Compare(releaseMax, version) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 下载 .Net Framework
        /// </summary>
        /// <param name="url"></param>
        /// <param name="exeName"></param>
        /// <returns></returns>
        public static bool DownloadFramework(String url, String exeName)
        {
            try
            {
                Console.WriteLine(url +"      "+ exeName);
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                using (HttpWebResponse webResponse = (webRequest.GetResponse() as HttpWebResponse))
                using (Stream httpResponseStream = webResponse.GetResponseStream())
                using (Stream fileStream = new FileStream(exeName, FileMode.Create))
                {
                    // Copies the response in 1024-byte chunks until Read returns 0 at the end of
                    // the stream; FileMode.Create overwrites any existing file with the same name.
                    byte[] bytes = new byte[1024];
                    int bytesRead = httpResponseStream.Read(bytes, 0, bytes.Length);
                    while (bytesRead > 0)
                    {
                        fileStream.Write(bytes, 0, bytesRead);
                        bytesRead = httpResponseStream.Read(bytes, 0, bytes.Length);
                    }
                    fileStream.Close();
                    httpResponseStream.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure in the request, the response or the file write is printed and
                // reported as false, so Main skips installation.
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// 安装 .Net Framework
        /// </summary>
        /// <param name="exeName"></param>
        /// <returns></returns>
        public static bool InstallFramework(String exeName)
        {
            bool success = false;
            // The installer's text output is discarded; RunCmd returns only after the process's
            // output streams reach their end.
            RunCmd(exeName, "/passive /showrmui /promptrestart");
            DelFile(exeName);
            // Success is decided by re-reading the registry, not by what the installer returned.
            if (GetDotNetVersion("4.0"))
            {
                success = true;
            }
            return success;
        }

        /// <summary>
        /// 运行 cmd命令
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public static String RunCmd(String fileName, String arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = fileName;
                startInfo.Arguments = arguments;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process process = Process.Start(startInfo))
                using (StreamReader sroutput = process.StandardOutput)
                using (StreamReader sterror = process.StandardError)
                {
                    // Standard output is read asynchronously while standard error is read to the
                    // end on this thread, so a process filling one pipe cannot block while the
                    // other is still being drained.
                    var output = sroutput.ReadToEndAsync();
                    string err = sterror.ReadToEnd();
                    // Returns the error text when there is any, otherwise the collected standard
                    // output.
                    if (err == "" || err == null)
                    {
                        err = output.Result;
                    }
                    return err;
                }
            }
            catch (Exception ex)
            {
                // A start failure, e.g. a missing file, yields the exception message as the
                // returned text instead of throwing.
                return ex.Message;
            }
        }

    }
}
