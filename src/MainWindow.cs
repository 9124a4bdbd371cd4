/*
 * Guides the user through flashing device firmware as a wizard driven by the integer step.
 * Update_Button_Click performs the action for the current step and advances it, and SetTexts shows
 * the matching entries of four parallel string arrays. At startup the constructor reads an XML
 * config and looks in the application folder for the two firmware files, a BSL executable and a
 * changelog. It also checks write access and a serial driver. During the update, a timer finds the
 * newly appeared COM port, and StartUpdate writes a script and password file beside BSL and runs
 * it with redirected output. A second timer polls that process, judges success from its output and
 * run time, and retries once in slower mode; timer threads reach the UI only through the
 * Dispatcher.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Timers;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shell;


namespace WeltaVio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both names are static and are overwritten by ReadConfig; CreateStrings builds every text
        /// from them, so it has to run after ReadConfig or the defaults appear in the texts.
        /// </summary>
        static string oemName = "";
        static string deviceName = "Coagulation Device";

        // Instruction strings shown during the various firmware update phases
        string[] Instructions;
        /// <summary>
        /// The four arrays are parallel, one entry per step 0 to 6, and SetTexts reads the same
        /// index from each, so every array must keep seven entries in the same order.
        /// </summary>
        string[] Explanations;
        string[] Warnings;
        string[] Buttons;
        /// <summary>
        /// Advanced by Update_Button_Click, by SetUIAfterFirmwareSelect and, on success, by
        /// UpdateTimer_Elapsed. Values outside 0 to 6 leave the displayed texts unchanged.
        /// </summary>
        int step = 0;

        /// <summary>
        /// The initializer sees only the default device name; CreateStrings recomputes the label
        /// text after the config has been read.
        /// </summary>
        string title = deviceName + " Update";

        // Create all the instructions, explanations and warnings for every step of the firmware update procedure
        void CreateStrings()
        {
            // Title is the window caption, while the lowercase title field feeds Title_Label and
            // later gets the " / F" or " / B" suffix.
            Title = oemName + " X-Flash 1.06";
            title = deviceName + " Update";
           // Step 1 has only a colon-ended prompt because the F and B selection buttons are shown
           // under it; step 5 is empty because the explanation carries the progress line.
           Instructions = new string[] { "Turn on your " + deviceName + " device.\n\n",                                      //STEP 0
                                           "Identify the firmware tag of your instrument:" + "\n\n",                         //STEP 1
                                           "Make sure no USB cable is plugged into the device at socket \"SERVICE\".\n\n",   //STEP 2
                                           "Now connect " + deviceName + " socket \"SERVICE\" to this PC.\n\n",              //STEP 3
                                           "Press \"Start Update\" below to begin the update procedure." + "\n\n",          //STEP 4
                                           "",                                                                              //STEP 5
                                           "Update Successful\n\n"};                                                                    //STEP 6
            
            // Step 6 explains how a wrong firmware tag shows on the device, because the choice
            // between F and B is made only by the user.
            Explanations = new string[] {"",                                                      //STEP 0
                                         "The firmware tag is shown at device startup.\nYour version number either has no tag, the tag \"F\" or the tag \"B\"",          //STEP 1
                                         "",                                                      //STEP 2
                                         "",                                                      //STEP 3
                                         "",                                                      //STEP 4
                                         "Update in progress...\n\n",                             //STEP 5
                                         "Remove power supply first\nRemove USB Service\nRestart Device\n\n*** IMPORTANT ***\nIf your device display is black and the instrument is continuously " +
                        "beeping you chose the wrong firmware tag.\nPlease update your device again using the correct firmware tag."};       //STEP 6

            // Warnings for steps 4 and 5 appear just before and during flashing;
            // UpdateTimer_Elapsed later overwrites the warning run for failure and retry messages.
            Warnings = new string[] { "",                                                        //STEP 0
                                      "",                                                        //STEP 1
                                      "",                                                        //STEP 2
                                      "",                                                        //STEP 3
                                      "WARNING: This procedure cannot be cancelled and " +
                                          "will take approximately 3 minutes.",                  //STEP 4
                                      "DO NOT DISCONNECT THE DEVICE FROM USB OR POWER!\nIT MAY KILL YOUR DEVICE!",         //STEP 5
                                      ""};                                                       //STEP 6

           // Step 1 has no label because Update_Button is collapsed while the firmware selection
           // buttons are visible. Steps 5 and 6 both show Exit; what Exit does depends on
           // UpdateSuccessful.
           Buttons = new string[] { "Start Update",                                //STEP 0
                                     "",                                      //STEP 1
                                     "Continue",                                //STEP 2
                                     "Continue",                                //STEP 3
                                     "Start Update",                            //STEP 4
                                     "Exit",                   //STEP 5
                                     "Exit"};                                     //STEP 6
       
        }

        // Functional classes and variables
        private readonly string BSL;
        /// <summary>
        /// Set only by the F or B selection button, to BinaryF or BinaryB; CreateBSLScript writes
        /// it into the script.
        /// </summary>
        string Binary;                                                                      //PATH to firmware update file
        /// <summary>
        /// Filled by FindBinaries from the cmxf_ and cmxb_ .txt files in the application folder.
        /// </summary>
        string BinaryF;
        string BinaryB;
        /// <summary>
        /// "Unknown" is the marker for no device port; Update_Button_Click and
        /// FindDeviceTimer_Elapsed compare against this exact text.
        /// </summary>
        internal string COM = "Unknown";                                                        //name of the COM port
        Process BSLProcess;                                                                 //this process is the actual firmware update routine
        /// <summary>
        /// Controls three things together: the baud-rate line in the script, the progress animation
        /// length (30 s or 180 s) and the minimum run time counted as success (25 s or 150 s). It
        /// is cleared for the single retry.
        /// </summary>
        private bool FastMode = true;                                             //if true, BSL is started with USB fastmode
        /// <summary>
        /// Collects lines from both stdout and stderr of BSL, filled on reader threads and read on
        /// the timer thread, so each access takes a lock on this list.
        /// </summary>
        private readonly List<string> BSLOutput = new List<string>();           //Output of the BSLscript process
        /// <summary>
        /// Baseline snapshot taken at step 2, before the device is plugged in; FindCoatronCOM
        /// compares it with PortList_ON.
        /// </summary>
        internal List<string> PortList = new List<string>();                    //list of all COM ports after user starts update 
        internal List<string> PortList_ON = new List<string>();                 //list of all COM ports after user connects device
        /// <summary>
        /// UpdateSuccessful decides what Exit does at step 5; UpdateFailed makes the polling timer
        /// treat the run as finished.
        /// </summary>
        bool UpdateSuccessful;
        bool UpdateFailed;
        /// <summary>
        /// A run that ends before the FastMode threshold is judged a failure even when its output
        /// has no failure line.
        /// </summary>
        private readonly Stopwatch UpdateDurationStopwatch = new Stopwatch();
        System.Timers.Timer UpdateTimer;                                                   //this timer is fired periodically to check liveliness of the firmware update process
        System.Timers.Timer FindDeviceTimer;                                            //this timer is fired periodically to look for the newly connected device
        
        #region

        /// <summary>
        /// A failed startup check does not close the window; it shows a message and disables
        /// Update_Button. A missing driver is handled differently: the installer is launched, and
        /// failing that the process exits.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // ReadConfig must precede CreateStrings so the names from the config reach the texts.
            ReadConfig();
            CreateStrings();
            // First port snapshot. Step 2 takes it again right before the device is plugged in.
            GetPortNames(PortList);
            SetTexts(step);
            // Message queues its text on the Dispatcher. It therefore replaces the step 0 texts
            // set just above once the constructor returns.
            bool foundbinaries = FindBinaries();
            var version = GetVersion();
            // GetVersion returns empty when the two firmware files disagree. Its value is used
            // only for this check.
            if (!foundbinaries || version == string.Empty)
            {
                Message("Error! Binary not found! Update package not complete or corrupted.");
                Update_Image.Visibility = Visibility.Hidden;
                Update_Button.IsEnabled = false;
            }

            Title_Label.Content = title;

            ReadChangelog();

            // BSL is readonly and assigned only here. An empty value also keeps Window_Closing
            // from calling Cleanup.
            BSL = FindBSL();
            if (BSL == string.Empty)
            {
                Message("Error! BSL not found!");
                Update_Button.IsEnabled = false;
            }

            if (!CheckForFileWrite())
            {
                Message("No file access! Update not possible. Please use the updater from a directory where this user has write access. Please contact your system administrator.");
                Update_Button.IsEnabled = false;
            }

            // InstallDriver blocks this constructor until the installer exits, before the window
            // is first shown, and can end the process.
            if (!CheckForDriver())
            {
                MessageBox.Show("No USB COM driver found, starting installation now...", "No VCP driver found", MessageBoxButton.OK, MessageBoxImage.Information);
                InstallDriver();
            }
            
        }

        /// <summary>
        /// Builds a version text from the part of each firmware file name after the first "_X",
        /// prefixed with "V01.03.". For cmxf_X12.txt and cmxb_X12.txt both sides give "V01.03.12",
        /// which is returned. When the two sides differ, the result is empty.
        /// </summary>
        string GetVersion()
        {
            // Either field can still be null when FindBinaries matched two files with the same
            // prefix, so null is checked along with empty.
            if (BinaryF == string.Empty || BinaryB == string.Empty || BinaryB == null || BinaryF == null)
                return string.Empty;
            string fver = "";
            string bver = "";

            fver = Path.GetFileNameWithoutExtension(BinaryF);
            try
            {
                // Split is case sensitive. A name without "_X" gives a one-element array, so index
                // 1 throws and the catch falls back to the plain file name.
                fver = fver.Split(new string[] { "_X" }, StringSplitOptions.None)[1];
                fver = fver.Insert(0, "V01.03.");
            }
            catch
            {
                // A fallback name still carries its cmxf_ or cmxb_ prefix, so it never equals the
                // other side, and the comparison below returns empty.
                fver = Path.GetFileNameWithoutExtension(BinaryF);
            }


            bver = Path.GetFileNameWithoutExtension(BinaryB);
            try
            {
                bver = bver.Split(new string[] { "_X" }, StringSplitOptions.None)[1];
                bver = bver.Insert(0, "V01.03.");
            }
            catch
            {
                bver = Path.GetFileNameWithoutExtension(BinaryB);
            }

            if (bver.Equals(fver))
            {

                return fver;
            }
            else
            {
                return string.Empty;

            }

        }

        /// <summary>
        /// Shows the changelog only when exactly one .txt file in the application folder does not
        /// start with "cmx". Those prefixed files are the firmware images. Zero or several
        /// candidates, or a read error, collapse the box.
        /// </summary>
        void ReadChangelog()
        {
            string changelog_path = "";
            // GetFiles lists only the top level of the folder; subfolders are not searched here or
            // in the other folder scans.
            string[] pathArray = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);
            int count = 0;
            foreach (var path in pathArray)
            {

                if (Path.GetExtension(path).ToLower() == ".txt" && !Path.GetFileNameWithoutExtension(path).ToLower().StartsWith("cmx"))
                {
                    count++;
                    changelog_path = path;
                }
            }
            if (count == 1 && changelog_path != string.Empty)
            {
                try
                {
                    Changelog_TextBox.Text = System.IO.File.ReadAllText(changelog_path);
                }
                catch
                {
                    Changelog_TextBox.Visibility = Visibility.Collapsed;
                }
                
            }
            else
            {
                Changelog_TextBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Requires exactly one .xml file in the application folder. It takes the content of the
        /// first OEM_NAME element as the OEM name and reads the device name from the element
        /// reached next, so the file depends on element order.
        /// </summary>
        void ReadConfig()
        {
            string config_path = "";
            string[] pathArray = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);
            int count = 0;
            foreach (var path in pathArray)
            {

                if (Path.GetExtension(path).ToLower() == ".xml")
                {
                    count++;
                    config_path = path;
                }
            }
            if (count == 1 && config_path != string.Empty)
            {
                try
                {
                    using (XmlReader reader = XmlReader.Create(config_path))
                    {
                        // If OEM_NAME is missing, the read below throws, and the catch keeps both
                        // default names.
                        reader.ReadToFollowing("OEM_NAME");
                        oemName = reader.ReadElementContentAsString();
                        // Moves past the end of OEM_NAME to the next node so the second element
                        // read starts there. If that read throws, the OEM name read above stays
                        // while the device name keeps its default.
                        reader.Read();
                        deviceName = reader.ReadElementContentAsString();
                    }
                }
                catch(Exception e)
                {
                    e.ToString();
                }

                
            }
            else
            {
                MessageBox.Show("No config file found", "No config!", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Safe to call from timer and process-output threads because it only queues work on the
        /// Dispatcher. Setting Text replaces every inline, including the step runs that SetTexts
        /// adds.
        /// </summary>
        void Message(string s)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                Update_TextBlock.Text = s;

            }));
        }

        /// <summary>
        /// Setting Text to empty removes all inlines, including the runs added by the previous
        /// call. The same three Run objects are then filled and added again in a fixed order:
        /// instruction, explanation, warning.
        /// </summary>
        void SetTexts(int step)
        {
            // Guards the array indexes. For example, step -1 after a failed device search leaves
            // the error message on screen.
            if (step >= 0 && step < 7)
            {
                TextBlock_Instruction_Run.Text = Instructions[step];
                TextBlock_Explanation_Run.Text = Explanations[step];
                TextBlock_Warning_Run.Text = Warnings[step];
                Update_TextBlock.Text = "";

                Update_TextBlock.Inlines.Add(TextBlock_Instruction_Run);
                Update_TextBlock.Inlines.Add(TextBlock_Explanation_Run);
                Update_TextBlock.Inlines.Add(TextBlock_Warning_Run);

                Update_Button.Content = Buttons[step];
            }
        }

// checks if virtual COM driver is installed
        bool CheckForDriver()
        {
            // GetPathRoot of the system directory gives the system drive root, for example "C:\",
            // so the check is for "C:\Windows\System32\ftserui2.dll". Only this one file is
            // checked.
            return File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\System32\ftserui2.dll");
        }

        /// <summary>
        /// Looks for exactly one .exe in the application folder whose name starts with "ft" and
        /// runs it elevated. Zero or several matches, or a failed start such as a declined
        /// elevation prompt, show an error and end the process with -1.
        /// </summary>
        void InstallDriver()
        {
            Process driver_installation = new Process();
            driver_installation.StartInfo.UseShellExecute = true;
            string driver_path = "";
            string[] pathArray = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);
            // The "runas" verb takes effect only with UseShellExecute set to true, as it is above.
            driver_installation.StartInfo.Verb = "runas";                                                      //Run as admin

            int count = 0;
            foreach (var path in pathArray)
            {
                if (path.ToLower().EndsWith(".exe") && Path.GetFileName(path).ToLower().StartsWith("ft")) {
                    count++;
                    driver_path = path;
                }
            }

            if (count > 1)
                driver_path = "";
            driver_installation.StartInfo.FileName = driver_path;


            if (driver_path != string.Empty)
            {
                // The window stays hidden while the installer runs; WaitForExit blocks the calling
                // thread until the installer closes.
                this.Visibility = Visibility.Hidden;

                try
                {
                    driver_installation.Start();
                }
                catch {
                    MessageBox.Show("Driver installation failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(-1);
                }

                driver_installation.WaitForExit();
                this.Visibility = Visibility.Visible;
            }
            else
            {
                MessageBox.Show("Error! Driver installation not found. Please download and install the VCP driver from http://www.ftdichip.com/Drivers/VCP.htm and try again.", "No driver installation found", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(-1);
            }
        }

       

        /// <summary>
        /// Reached from step 1; SetUIAfterFirmwareSelect moves the wizard to step 2. Each click
        /// appends another suffix to title, but the buttons are collapsed after the first one.
        /// </summary>
        private void FirmwareSelectF_Button_Click(object sender, RoutedEventArgs e)
        {
            Binary = BinaryF;
            title += " / F";
            Title_Label.Content = title;
            SetUIAfterFirmwareSelect();
        }

        private void FirmwareSelectB_Button_Click(object sender, RoutedEventArgs e)
        {
            Binary = BinaryB;
            title += " / B";
            Title_Label.Content = title;
            SetUIAfterFirmwareSelect();
        }

        /// <summary>
        /// Swaps the selection buttons back to Update_Button and advances step from 1 to 2 without
        /// going through Update_Button_Click.
        /// </summary>
        void SetUIAfterFirmwareSelect()
        {
            Update_Image.Source = new BitmapImage(new Uri(@"/Images/Disconnect.png", UriKind.RelativeOrAbsolute));
            Update_Image.Visibility = Visibility.Visible;
            FirmwareSelectB_Button.Visibility = Visibility.Collapsed;
            FirmwareSelectF_Button.Visibility = Visibility.Collapsed;
            Update_Button.Visibility = Visibility.Visible;
            step++;
            SetTexts(step);
        }

        /// <summary>
        /// Runs the action for the current step, then advances step and refreshes the texts, unless
        /// the process exits first. Step 1 has no case because the button is collapsed then. The
        /// cases trace this way: 0 goes to 1, 2 goes to 3, 3 goes to 4 or fails, 4 goes to 5, and 5
        /// or 6 exit.
        /// </summary>
        private void Update_Button_Click(object sender, RoutedEventArgs e)
        {
            switch (step)
            {
                case 0:
                    Update_Image.Source = new BitmapImage(new Uri(@"/Images/FirmwareSelect2.png", UriKind.RelativeOrAbsolute));
                    Update_Image.Visibility = Visibility.Visible;
                    Changelog_TextBox.Visibility = Visibility.Collapsed;
                    Update_Button.Visibility = Visibility.Collapsed;
                    FirmwareSelectF_Button.Visibility = Visibility.Visible;
                    FirmwareSelectB_Button.Visibility = Visibility.Visible;
                    break;
                case 2:

                    // Retakes the baseline now that the user has confirmed no USB cable is plugged
                    // in, so the next new port is taken to be the device.
                    GetPortNames(PortList);
                    Update_Image.Source = new BitmapImage(new Uri(@"/Images/Plugin.png", UriKind.RelativeOrAbsolute));
                    Update_Image.Visibility = Visibility.Visible;
                    // The button stays disabled until FindDeviceTimer_Elapsed finds the port and
                    // enables it again.
                    Update_Button.IsEnabled = false;

                    // Polls every 240 ms on a thread-pool thread. The handler stops and restarts
                    // the timer so that ticks cannot overlap.
                    FindDeviceTimer = new System.Timers.Timer() { Interval = 240, AutoReset = true };
                    FindDeviceTimer.Elapsed += FindDeviceTimer_Elapsed;
                    FindDeviceTimer.Start();
                    break;
                case 3:
                    if (COM == "Unknown")
                    {
                        Message("Error, no device found!");
                        // -2 plus the increment below gives -1, which SetTexts ignores. The error
                        // message stays on screen and the disabled button ends the wizard.
                        step = -2;
                        Update_Button.IsEnabled = false;
                    }
                    Update_Image.Visibility = Visibility.Collapsed;
                    break;
                case 4:
                    // UpdateTimer_Elapsed makes the button visible again when the run has ended,
                    // unless a retry was started.
                    Update_Button.Visibility = Visibility.Collapsed;
                    StartUpdate();
                    break;
                case 5:
                    // Exit during or after a failed run kills a still running BSL process and
                    // deletes the temporary files before exiting with code 1. After a successful
                    // run, the timer has already moved step to 6, so case 6 handles Exit.
                    if (!UpdateSuccessful)
                    {
                        try
                        {
                            Cleanup(Directory.GetParent(BSL).FullName, BSLProcess);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.ToString());
                        }
                        // Environment.Exit does not return, so the step increment below is never
                        // reached on this path.
                        Environment.Exit(1);
                    }
                    break;
                case 6:
                    try
                    {
                        Cleanup(Directory.GetParent(BSL).FullName, BSLProcess);
                    }
                    catch { }

                    Environment.Exit(1);
                    break;
            }

            step++;
            SetTexts(step);
        }

        /// <summary>
        /// Runs on a thread-pool thread. UI changes go through the Dispatcher, and the timer is
        /// left stopped once a port is found.
        /// </summary>
        private void FindDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            FindDeviceTimer.Stop();
            FindCoatronCOM();
            if (COM != "Unknown")
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Update_Button.IsEnabled = true;
                }));
                Message("Device found! You may continue with the update.");
            }
            else
            {
                FindDeviceTimer.Start();
            }
            

        }
        #endregion

        #region GUI

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // It is necessary to explicitly re-enable some of the window's state information because the default
            // state assumes it is non-resizable, which is not the case.  These lines mitigate the problem.
            // This code needs to be in the code-behind because XAML does not yet support binding a clear/reset value.
            ClearValue(Window.SizeToContentProperty);
            // Fixes the loaded size as the minimum so the window cannot be shrunk below its
            // content.
            SetValue(MinWidthProperty, Width);
            SetValue(MinHeightProperty, Height);
            Update_Image.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows a time-based estimate rather than real progress. The Value property is animated
        /// toward 1 over 30 s in fast mode or 180 s otherwise, roughly the length of a run in each
        /// mode.
        /// </summary>
        internal void StartProgressBar()
        {
            taskBarItemInfo1.ProgressState = TaskbarItemProgressState.Normal;

            Update_ProgressBar.Visibility = Visibility.Visible;
            Update_ProgressBar.Value = Update_ProgressBar.Minimum;
            Update_ProgressBar.IsIndeterminate = false;
            Update_ProgressBar.Orientation = Orientation.Horizontal;

            Duration duration;

            if (FastMode)
                duration = new Duration(TimeSpan.FromSeconds(30));
            else
                duration = new Duration(TimeSpan.FromSeconds(180));

            DoubleAnimation animation = new DoubleAnimation(1, duration);
            Update_ProgressBar.BeginAnimation(ProgressBar.ValueProperty, animation);
        }

        /// <summary>
        /// An active animation hides the local value. Clearing it with null reveals the local
        /// value, so Value is set to Maximum both before and after clearing.
        /// </summary>
        internal void StopProgressBar()
        {
            Update_ProgressBar.Value = Update_ProgressBar.Maximum;
            Update_ProgressBar.BeginAnimation(ProgressBar.ValueProperty, null);
            Update_ProgressBar.Value = Update_ProgressBar.Maximum;
            Update_ProgressBar.Visibility = Visibility.Hidden;
            taskBarItemInfo1.ProgressState = TaskbarItemProgressState.None;
        }

        /// <summary>
        /// Changes the taskbar state only while the window is inactive: Normal on success, Error on
        /// failure.
        /// </summary>
        internal void TaskBarProgressFinish(bool success)
        {
            if (!this.IsActive)
            {
                taskBarItemInfo1.ProgressState = success ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.Error;
            }
        }

        internal void TaskBarProgressReset()
        {
            taskBarItemInfo1.ProgressState = TaskbarItemProgressState.None;
        }
        #endregion

        //query all port names and add to a list of strings
        internal void GetPortNames(List<string> portlist)   
        {
            portlist.Clear();
            string[] PortNames = SerialPort.GetPortNames();
            foreach (string portname in PortNames)
            {
                portlist.Add(portname);
            }
        }

        /// <summary>
        /// Counts every .txt file whose name starts with "cmx", and stores the paths of those
        /// starting with "cmxf_" or "cmxb_". For example, cmxf_X12.txt and cmxb_X12.txt give true.
        /// </summary>
        internal bool FindBinaries()       // browse directory for update files, return true if found and false if not. Expects exactly two matches.
        {
            string[] pathArray = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);
            int count = 0;
            bool returnvalue = false;
            foreach (var path in pathArray)
            {

                if (path.ToLower().EndsWith(".txt") && Path.GetFileName(path).ToLower().StartsWith("cmx"))
                {

                    if (Path.GetFileName(path).ToLower().StartsWith("cmxf_"))
                        BinaryF = path;
                    else if (Path.GetFileName(path).ToLower().StartsWith("cmxb_"))
                        BinaryB = path;

                    count++;
                }
            }

            // Two cmx files that are not one F and one B can pass this check with a field still
            // null. GetVersion then returns empty, so the constructor's combined check still
            // reports the error.
            if (count == 2 && BinaryB != string.Empty && BinaryF != string.Empty)
            {
                returnvalue = true;
            }

            return returnvalue;
        }

        /// <summary>
        /// Compares the current ports with the baseline. For example, baseline [COM1] and now
        /// [COM1, COM5] sets COM to COM5.
        /// </summary>
        internal void FindCoatronCOM()              // After plugin USB, check for new ports and set them as COM. Expects only one new port.
        {
            GetPortNames(PortList_ON);
            // A difference of exactly one means one new port: the port missing from the baseline
            // becomes COM.
            if (PortList_ON.Count - PortList.Count == 1)
            {
                foreach (string port in PortList_ON)
                {
                    if (!PortList.Contains(port))
                    {
                        COM = port;
                    }
                }
            }
            else if (PortList_ON.Count - PortList.Count == 0)
            {
                //nothing to do
            }
            else
            {
                // A removed port or two or more new ones make the device ambiguous, so the marker
                // is restored.
                COM = "Unknown";

            }
        }
        /// <summary>
        /// With zero matches, the result stays empty, just as with several.
        /// </summary>
        private string FindBSL()                     // Browse application directory for a BSL file. Expects exactly one match.
        {
            string tmp = "";
            string[] pathArray = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);
            int count = 0;
            foreach (var path in pathArray)
            {
                // Only the file name is matched, not the folder. More than one match returns empty.
                if (Path.GetFileName(path).ToLower().Contains("bsl") && path.ToLower().EndsWith(".exe"))
                {
                    count++;
                    tmp = path;
                }
            }
            if(count > 1)
            {
                tmp = "";
            }
            return tmp;
        }

        /// <summary>
        /// Writes the command script that BSL is started with. The name must stay BSLscript.txt
        /// because StartUpdate passes it as the argument and Cleanup deletes it. An existing file
        /// is overwritten.
        /// </summary>
        private bool CreateBSLScript(string path, bool fastMode)     // create a BSLScript file in the given directory
        {
            string p = path + "\\" + "BSLscript.txt";
            string firmwarepath;
            
            // if firmware is in BSL directory, we need to remove the full path
            if (Directory.GetParent(BSL).FullName == Directory.GetParent(Binary).FullName)
                firmwarepath = Path.GetFileName(Binary);
            else
                firmwarepath = Binary;
            try
            {
                using (StreamWriter sw = new StreamWriter(p, false))
                {
                    // The first line names the serial port found by FindCoatronCOM, so COM must be
                    // known before this runs.
                    sw.WriteLine("MODE 5xx " + COM);
                    if (fastMode)
                        sw.WriteLine("CHANGE_BAUD_RATE 115200");
                    sw.WriteLine("VERBOSE");
                    sw.WriteLine("MASS_ERASE");
                    // The relative name refers to the file that CreatePass writes into the same
                    // working directory; both files must exist before BSL starts.
                    sw.WriteLine("RX_PASSWORD ff_pass.txt");
                    sw.WriteLine("RX_DATA_BLOCK " + firmwarepath);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                Message(e.Message);
                return false;
            }

            return true;   
        }

        /// <summary>
        /// Writes the fixed password file that the script refers to, overwriting any earlier copy.
        /// Cleanup deletes it after the run.
        /// </summary>
        private bool CreatePass(string path)                   // Create a password file that allows device flashing
        {
            string p = path + "\\ff_pass.txt";

            try
            {
                using (StreamWriter sw = new StreamWriter(p, false))
                {
                    sw.WriteLine("@FFE0");
                    sw.WriteLine("ff ff ff ff ff ff ff ff ff ff ff ff ff ff ff ff");
                    sw.WriteLine("ff ff ff ff ff ff ff ff ff ff ff ff ff ff ff ff");
                    sw.WriteLine("q");
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                Message(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes write access by creating and deleting a file named checkaccess in the application
        /// folder. Any exception, such as denied access, gives false and shows its message.
        /// </summary>
        internal bool CheckForFileWrite()                 // check if writing to the app directory is possible
        {
            bool accessflag = false;
            try
            {
                String path = AppDomain.CurrentDomain.BaseDirectory;
                using (StreamWriter sw = new StreamWriter(path + "\\" + "checkaccess"))
                {
                    if (File.Exists(path + "\\" + "checkaccess"))
                    {
                        accessflag = true;
                    }

                    sw.Close();

                    File.Delete(path + "\\" + "checkaccess");
                    
                    return accessflag;
                }
            }
            catch (Exception e)
            {
                Message(e.Message);
                return false;
            }
            
        }

        /// <summary>
        /// Starts one flashing run. It is called from step 4 on the UI thread and again from
        /// UpdateTimer_Elapsed on a timer thread for the retry, so UI work is queued on the
        /// Dispatcher.
        /// </summary>
        internal void StartUpdate()                       // Start the firmware update process
        {
            UpdateSuccessful = false;
            UpdateFailed = false;

            if (Binary == string.Empty)
            {
                UpdateFailed = true;
                return;
            }

            // this timer watches the liveliness of the firmware update process    
            UpdateTimer = new System.Timers.Timer()
            {
                AutoReset = true,
                Interval = 500
            };


            // Clears the output of an earlier run so CheckBSLOutput judges only this one.
            lock (BSLOutput)
            {
                BSLOutput.Clear();
            }
            UpdateDurationStopwatch.Reset();
            UpdateTimer.Elapsed += UpdateTimer_Elapsed;

            // A script or password file that could not be written stops the run, as a missing
            // binary does. The write error is already shown.
            if (!CreateBSLScript(Directory.GetParent(BSL).FullName, FastMode) || !CreatePass(Directory.GetParent(BSL).FullName))
            {
                UpdateFailed = true;
                return;
            }

            // Output is redirected so each line reaches BSLOutputHandler; the window is
            // suppressed, which needs UseShellExecute set to false.
            BSLProcess = new Process();
            BSLProcess.StartInfo.UseShellExecute = false;
            BSLProcess.StartInfo.CreateNoWindow = true;
            BSLProcess.StartInfo.RedirectStandardOutput = true;
            BSLProcess.StartInfo.RedirectStandardError = true;
            BSLProcess.EnableRaisingEvents = true;

            BSLProcess.StartInfo.WorkingDirectory = Directory.GetParent(BSL).FullName;
            BSLProcess.StartInfo.FileName = BSL;
            BSLProcess.StartInfo.Arguments = "BSLscript.txt";
            BSLProcess.OutputDataReceived += BSLOutputHandler;
            BSLProcess.ErrorDataReceived += BSLOutputHandler;

            // The asynchronous reads can only begin after Start, and the handlers were attached
            // beforehand, so no line is missed.
            BSLProcess.Start();
            BSLProcess.BeginOutputReadLine();
            BSLProcess.BeginErrorReadLine();

            UpdateTimer.Start();
            UpdateDurationStopwatch.Start();

            Dispatcher.BeginInvoke(new Action(StartProgressBar));
        }

        /// <summary>
        /// Polls every 500 ms whether the run has ended. The timer is stopped first so a slow check
        /// cannot overlap the next tick, and it is restarted only while the run continues.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            UpdateTimer.Stop();
            if (BSLProcess.HasExited || UpdateFailed)
            {
                bool failed_update_retry = false;
                bool updatesuccessflag = false;

                // An exit code of 1 counts as a normal end. Any other code shows its value, but
                // success below still depends only on the output and the run time.
                if (BSLProcess.HasExited && BSLProcess.ExitCode != 1)
                {
                    Message("Update failed! BSL Error, Exit Code " + BSLProcess.ExitCode.ToString());
                }

                UpdateDurationStopwatch.Stop();
                Dispatcher.BeginInvoke(new Action(StopProgressBar));

                // HasExited does not wait for the output readers. WaitForExit without a timeout
                // does, so the last lines, such as a closing failure, are in BSLOutput before it
                // is checked.
                if (BSLProcess.HasExited)
                {
                    BSLProcess.WaitForExit();
                }

                updatesuccessflag = CheckBSLOutput();                       // check BSL output for fail
                // Success needs a clean output and a run longer than 25 s in fast mode or 150 s
                // otherwise. For example, a fast run that ends cleanly after 20 s counts as a
                // failure and triggers the retry.
                if (updatesuccessflag && UpdateDurationStopwatch.ElapsedMilliseconds > (FastMode ? 25000 : 150000))
                {
                    // ++step is evaluated here on the timer thread, moving 5 to 6 before the
                    // queued SetTexts call runs.
                    Dispatcher.BeginInvoke(new Action<int>(SetTexts), ++step);

                    UpdateSuccessful = true;
                    
                }
                else
                {
                    // Only one retry is made. FastMode is set to false here and never set back, so
                    // a second failure takes the else branch.
                    if (FastMode)
                    {
                        FastMode = false;

                        Message("\nUpdate Failed. Trying again in backup mode...");

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Title_Label.Content = "Retrying Update...";
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TextBlock_Warning_Run.Foreground = Brushes.Black;
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TextBlock_Warning_Run.Text = "\n\nUpdate Failed!\nTrying again in backup mode...";
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Update_TextBlock.Inlines.Add(TextBlock_Warning_Run);
                        }));
                        
                        updatesuccessflag = false;
                        failed_update_retry = true;

                        // Kills any remaining BSL process and deletes the old files. StartUpdate
                        // then writes a new script without the baud-rate line and starts a new
                        // run.
                        Cleanup(Directory.GetParent(BSL).FullName, BSLProcess);
                        StartUpdate();
                    }
                    else
                    {
                        // The final failure leaves step at 5, so the Exit button shown below
                        // cleans up and ends the process.
                        Message("\nUpdate Failed. Please try again. If the update continues to fail please contact " + oemName + " support!");

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Title_Label.Content = "Update failed";
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TextBlock_Warning_Run.Foreground = Brushes.Red;
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TextBlock_Warning_Run.Text = "\n\nUpdate Failed!";
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Update_TextBlock.Inlines.Add(TextBlock_Warning_Run);
                        }));


                        updatesuccessflag = false;
                    }


                }


                // Queued after StopProgressBar, so the taskbar state set here is not cleared by
                // that call.
                Dispatcher.BeginInvoke(new Action<bool>(b => TaskBarProgressFinish(b)), updatesuccessflag);

                // During a retry the button stays hidden, because the new run ends in a later call
                // of this handler.
                if (!failed_update_retry)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Update_Button.Visibility = Visibility.Visible;
                    }));
                }
            }

            else
            {
                UpdateTimer.Start();
            }
        }
        /// <summary>
        /// DataReceivedEventArgs.Data is null when a stream closes; null and empty lines are
        /// skipped.
        /// </summary>
        private void BSLOutputHandler(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                // The stdout and stderr readers run on their own threads, and the timer thread
                // reads the list, so every use of it takes the lock.
                lock (BSLOutput)
                {
                    BSLOutput.Add(e.Data);
                }
            }
        }

        /// <summary>
        /// Closing the window kills BSL if it is still running and deletes the script and password
        /// files.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!string.IsNullOrEmpty(BSL))
                Cleanup(Directory.GetParent(BSL).FullName, BSLProcess);
        }

        /// <summary>
        /// Process and file errors are swallowed. If Kill throws, the two deletes are skipped, and
        /// a missing file is not an error for File.Delete.
        /// </summary>
        private static void Cleanup(string path, Process process)
        {
            try
            {
                // Kill runs only while the process is still running.
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.Dispose();

                }
                File.Delete(path + "\\" + "BSLscript.txt");
                File.Delete(path + "\\" + "ff_pass.txt");

                

            }
            catch
            {
                // Ignore other process deletion exceptions
            }
            

        }




        // Search BSL output for "FAIL"
        private bool CheckBSLOutput()
        {
            bool success = true;
            lock (BSLOutput)
            {
                foreach (string s in BSLOutput)
                {
                    if (s.ToLower().Contains("fail"))
                        success = false;
                }
            }
            return success;
        }
    }
}
