/*
 * Collects helpers for a Windows Forms application: reading text over HTTP, comparing a remote
 * version string with the local one and launching an update, reading and saving appSettings,
 * writing to the current user's registry, file, clipboard and message-box utilities, and starting
 * external processes. Callers set the public fields before using the methods that depend on them.
 * ApplicationVersion must be set before any update check. ApplicationName becomes every message
 * box caption and the registry subkey name. MessageboxWarnAsk leaves its answer in yesno, and
 * IniWrite writes whatever iniWritestring holds.
 */
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Core
{
    public class talrito
    {
        /// <summary>
        /// Reused by RegistryWrite for each write; it holds the last opened key and is closed after
        /// each successful write.
        /// </summary>
        private RegistryKey register;
        public string CoreVersion = "Core Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string iniReadstring;
        public string[] iniWritestring;
        public string registryRead;
        /// <summary>
        /// Captured when the instance is created, so it is the process working directory at that
        /// moment, which need not be the executable's folder.
        /// </summary>
        public string ApplicationDirectory = Directory.GetCurrentDirectory();
        public string ApplicationVersion;
        public string ApplicationName;
        public string yesno;
        /// <summary>
        /// Both strings are formatted once at construction and do not advance afterwards; "yyy"
        /// pads the year to at least three digits, so a four-digit year prints in full.
        /// </summary>
        public string TimeString = DateTime.Now.ToString("HH:mm:ss");
        public string DateString = DateTime.Now.ToString("dd/MM/yyy");
        public string FolderAppdataString = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public string _filePath;

        /// <summary>
        /// Sets two process-wide ServicePointManager options before reading, so the TLS 1.2-only
        /// setting also applies to every later request in the process, including ReadFromUrl.
        /// </summary>
        public string ReadFromUrlSecure(string UrlAdress)
        {
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient webClient = new WebClient())
                {
                    using (Stream stream = webClient.OpenRead(UrlAdress))
                    {
                        using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true))
                        {
                            // The reader defaults to UTF-8, but a byte order mark at the start of
                            // the response overrides it.
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure returns an empty string, so a caller cannot tell a failed request
                // from an empty response.
                return "";
            }
        }

        public string ReadFromConfig(string ConfigKey)
        {
            // Returns null when the key is absent. Values written by SaveToConfig are not seen
            // here until the appSettings section is refreshed, because ConfigurationManager caches
            // it.
            return ConfigurationManager.AppSettings.Get(ConfigKey);
        }

        public string ReadFromUrl(string UrlAdress)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    using (Stream stream = webClient.OpenRead(UrlAdress))
                    {
                        using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void SaveToConfig(string ConfigKey, string ConfigValue)
        {
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
            // Removing first makes the following Add store a single fresh value instead of
            // combining with an existing entry for the key.
            configFile.AppSettings.Settings.Remove(ConfigKey);
            configFile.AppSettings.Settings.Add(ConfigKey, ConfigValue);
            configFile.Save(ConfigurationSaveMode.Minimal);
        }

        public void UpdateCheck(string UrlVersionCheck, string UpdatedZipFileName)
        {
            // Each dot-separated part is compared as its own integer, so "1.2.10" is older than
            // "1.3" and "1.3" equals "1.3.0".
            Version versionin = ParseVersion(ApplicationVersion);
            // On a failed request ReadFromUrl returns "", which ParseVersion rejects with a
            // FormatException; this method does not catch it, so it reaches the caller.
            Version guncelversion = ParseVersion(ReadFromUrl(UrlVersionCheck));

            // Exactly one of the two branches runs, since Version comparison is total; equal
            // versions count as current.
            if (versionin >= guncelversion)
                MessageboxInformation("Uygulamanız güncel.");

            if (versionin < guncelversion)
            {
                MessageboxWarn("Daha yeni bir sürüm mevcut. İlgili sayfaya yönlendirileceksiniz.");
                UpdateDownloadFromAdress(UpdatedZipFileName);
            }
        }

        /// <summary>
        /// Returns true when the local version is current or newer, and false when it is older or
        /// when either version fails to parse or the request fails.
        /// </summary>
        public bool UpdateCheckSilent(string UrlVersionCheck)
        {
            try
            {
                Version versionin = ParseVersion(ApplicationVersion);
                Version guncelversion = ParseVersion(ReadFromUrl(UrlVersionCheck));

                if (versionin >= guncelversion)
                    return true;

                else if (versionin < guncelversion)
                    return false;

                else return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow as UpdateCheck, but the version text is fetched through ReadFromUrlSecure, so
        /// the TLS setting is applied first.
        /// </summary>
        public void UpdateCheckSecure(string UrlVersionCheckSecure, string UpdatedZipFileName)
        {
            Version versionin = ParseVersion(ApplicationVersion);
            Version guncelversion = ParseVersion(ReadFromUrlSecure(UrlVersionCheckSecure));

            if (versionin >= guncelversion)
                MessageboxInformation("Uygulamanız güncel.");

            if (versionin < guncelversion)
            {
                MessageboxWarn("Daha yeni bir sürüm mevcut. İlgili sayfaya yönlendirileceksiniz.");
                UpdateDownloadFromAdress(UpdatedZipFileName);
            }
        }

        /// <summary>
        /// Stays silent when up to date or on any error, including an unparseable or unreachable
        /// version; only an older local version produces a dialog and the update launch.
        /// </summary>
        public void updateCheckSilentSecure(string UrlVersionCheckSecure, string UpdatedZipFileName)
        {
            try
            {
                Version versionin = ParseVersion(ApplicationVersion);
                Version guncelversion = ParseVersion(ReadFromUrlSecure(UrlVersionCheckSecure));

                if (versionin >= guncelversion)
                    return;

                if (versionin < guncelversion)
                {
                    MessageboxWarn("Daha yeni bir sürüm mevcut. İlgili sayfaya yönlendirileceksiniz.");
                    UpdateDownloadFromAdress(UpdatedZipFileName);
                }
            }
            catch
            {
                return;
            }
        }

        private static Version ParseVersion(string version)
        {
            // Missing parts count as 0; int.Parse throws FormatException for an empty or
            // non-numeric part.
            int[] parts = Array.ConvertAll(version.Split('.'), int.Parse);
            Array.Resize(ref parts, 4);
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        public void UpdateDownloadFromAdress(string UpdatedZipFileName)
        {
            // The given name is handed unchanged to Process.Start.
            ProcessStart(UpdatedZipFileName);
        }

        public void MessageboxWarnAsk(string mesaj, string appName)
        {
            DialogResult result = MessageBox.Show(mesaj, appName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

            if (result == DialogResult.Yes)
            {
                // Any answer other than Yes stores "No", so the field always holds one of those
                // two strings after a call.
                yesno = "Yes";
                return;
            }
            else
                yesno = "No";
        }

        public bool MessageboxWarnAskBool(string mesaj, string appName)
        {
            try
            {
                DialogResult result = MessageBox.Show(mesaj, appName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

                // A false result means either that No was chosen or that the dialog could not be
                // shown.
                if (result == DialogResult.Yes)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        public void MessageboxWarn(string mesaj)
        {
            // ApplicationName is the caption; if it was never set, the caption is empty.
            MessageBox.Show(mesaj, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public void MessageboxError(string mesaj)
        {
            MessageBox.Show(mesaj, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public void MessageboxInformation(string mesaj)
        {
            MessageBox.Show(mesaj, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        public string GenerateMD5(string filename)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream file = File.OpenRead(filename))
                {
                    byte[] arrayHash = md5.ComputeHash(file);
                    // The 16 hash bytes become 32 hex characters with no separators, e.g. bytes 0A
                    // FF give "0A-FF" from BitConverter and then "0AFF".
                    return BitConverter.ToString(arrayHash).Replace("-", string.Empty).ToUpper();
                }
            }
        }

        public bool ProcessFind(string process)
        {
            // GetProcessesByName expects the process name without its ".exe" extension; any count
            // above zero returns true.
            Process[] runningProcesses = Process.GetProcessesByName(process);
            if (runningProcesses.Length != 0)
                return true;

            if (runningProcesses.Length >= 0)
                return false;

            return false;
        }

        public void ProcessStart(string yol)
        {
            Process.Start(yol);
        }

        public void ProcessStartArgs(string Filename, string Args)
        {
            // Standard output is redirected and read in the background, so a child that writes a
            // lot does not block once the pipe buffer fills. The process is not waited on.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = Filename,
                    Arguments = Args,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // No OutputDataReceived handler is attached here, so the lines read are not used.
            process.BeginOutputReadLine();
        }

        public void RegisterDll(string DllFilename)
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "regsvr32.exe";
            // /s makes regsvr32 run without dialogs. The path is quoted, so spaces stay in it.
            startInfo.Arguments = "\"" + DllFilename + "\" /s";
            process.StartInfo = startInfo;
            // The registration is not waited on, and its exit code is not read here.
            process.Start();
        }

        public void FileCopy(string SourceFilename, string DestinationFilename)
        {
            // File.Copy without overwrite throws if the destination exists, so it is deleted
            // first. If that delete fails, FileDelete only shows an error, and the Copy below then
            // throws.
            if (File.Exists(DestinationFilename))
                FileDelete(DestinationFilename);

            try
            {
                File.Copy(SourceFilename, DestinationFilename);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void FileDelete(string Filename)
        {
            if (File.Exists(Filename))
            {
                try
                {
                    File.Delete(Filename);
                }
                catch (Exception ex)
                {
                    // The error is reported in a dialog instead of being thrown, so the caller
                    // continues as if the delete had happened.
                    MessageboxError("'" + Filename + "' silinirken bir hata oluştu. " + Environment.NewLine + ex);
                }
            }
        }

        public string IniRead(string Filename, int Row)
        {
            // Reads the whole file on every call; Row is zero-based, and a row past the end throws
            // IndexOutOfRangeException.
            return File.ReadAllLines(Filename)[Row];
        }

        public void IniWrite(string Filename)
        {
            // Each element of iniWritestring becomes one line, replacing the file's contents; the
            // field must be filled before this call.
            File.WriteAllLines(Filename, iniWritestring);
        }

        public void ClipboardCopyToString(string input)
        {
            // Clipboard.SetText throws for a null or empty string and needs the calling thread to
            // be in single-threaded apartment mode.
            Clipboard.SetText(input);
        }

        public void RegistryWrite(string anahtar, string deger)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so repeated writes under the
                // same ApplicationName share one key and overwrite values with the same name.
                register = Registry.CurrentUser.CreateSubKey("Software\\talrito.com\\" + ApplicationName, true);
                register.SetValue(anahtar, deger);
                register.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void DownloadFileOnly(string URL, string SaveFileName)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Both settings are process-wide, and the connection limit only affects
                    // connection endpoints created after this point.
                    ServicePointManager.DefaultConnectionLimit = 9999;
                    // DownloadFile overwrites an existing file at SaveFileName.
                    webClient.DownloadFile(URL, SaveFileName);
                }
                Console.WriteLine("Dosya indirildi.");
                Console.WriteLine("--------------------------------");
            }
            catch (Exception)
            {
                // Success is reported on the console but failure in a dialog, and no exception
                // reaches the caller.
                MessageboxError("Dosya indirilirken bir hata oluştu.");
            }
        }

        /// <summary>
        /// Runs through ProcessStartArgs, so the unpacker starts without a window and with its
        /// standard output redirected.
        /// </summary>
        public void UnpackArc(string UnpackerBinary, string PackedData)
        {
            // Arguments are "x -o+" followed by the quoted archive path. The call returns
            // immediately, before extraction finishes.
            ProcessStartArgs(UnpackerBinary, "x -o+ \"" + PackedData + "\"");
        }
    }
}
