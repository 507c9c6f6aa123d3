/*
 * Checks whether the current Windows user can work with a client installed in the working
 * directory, and reports the result in textBox2 or, in a silent run, as a process exit code.
 * checkPer does all the work in a fixed order. It reads the user's identity and administrator
 * role, then reads the EnableLUA policy value to learn whether file virtualization applies, and
 * looks for seven client files copied into the user's VirtualStore mirror of the folder. It then
 * walks the folder's access rules for entries naming the user or one of the user's groups and, if
 * they allow access, confirms this by creating, writing, appending and deleting a test file.
 */
using System;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;

namespace CheckPermissions
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// With "-s" as the first argument, the check runs on the current directory and the process
        /// exits with checkPer's code before InitializeComponent, so no window is ever built and
        /// textBox2 is never touched. Any other argument falls through to the normal window.
        /// </summary>
        public MainWindow()
        {
            //Make one silent run
            String[] csArgs = System.Environment.GetCommandLineArgs();

            if (csArgs.Length > 1)
            {
                if (csArgs[1] == "-s")
                {
                    int iResult = checkPer( Directory.GetCurrentDirectory(), true);
                    System.Environment.Exit(iResult);
                }
            }

            InitializeComponent();
            this.button1.Content = "Check " + Directory.GetCurrentDirectory();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        
        /// <summary>
        /// Runs the same check as the silent run, clearing textBox2 first so each click shows a
        /// fresh report. The returned code is discarded here, so it matters only in the silent run.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            textBox2.Text = "";
            checkPer(Directory.GetCurrentDirectory(), false);
            
        }

        /// <summary>
        /// The size shown for a client file: the character count of its decoded text divided by
        /// 1024 with integer division and a minimum of 1. For example, 500 characters gives 1 and
        /// 3000 gives 2. The file is opened with FileShare.ReadWrite, so a database that the client
        /// holds open can still be read. When the client holds it exclusively, it cannot be read,
        /// and its byte size on disk is used instead.
        /// </summary>
        private static int getSizeKb(String csFile)
        {
            long lLength = 0;
            try
            {
                using (StreamReader oReader = new StreamReader(new FileStream(csFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    lLength = oReader.ReadToEnd().Length;
                }
            }
            catch (IOException oErr)
            {
                String csOErr = oErr.Message;
                lLength = new FileInfo(csFile).Length;
            }

            // The division is on a long and is clamped, so an empty file also reports 1.
            return lLength / 1024 < 1 ? 1 : (int)(lLength / 1024);
        }

        /// <summary>
        /// Returns -1 for a missing folder, and otherwise a code from 0 to 5. Write access gives 2
        /// if VirtualStore copies were found, 1 if UAC is on with none found, and 0 if UAC is off.
        /// Without write access the same cases give 4, 3 and 5. For example, UAC on, no copies
        /// found and a failed test write returns 3.
        /// </summary>
        private int checkPer(String csFolder, bool bSilent)
        {
            String csVirtualFolder = "";

            // An empty path is rejected before Directory.Exists, and neither case reaches the
            // permission checks.
            if (csFolder == "" || !Directory.Exists(csFolder))
            {
                if (bSilent==false)
                {
                    textBox2.Text = textBox2.Text + "Directory does not exists.";
                }

                return -1;
            }

            //Check if running admin, just to be sure we are not that one
            bool bIsAdmin = false;
            String csUser = "";

            // The same identity is reused later to match access rules by user name and by group.
            WindowsIdentity oCurrent = WindowsIdentity.GetCurrent();
            csUser = oCurrent.Name;
            WindowsPrincipal oPrincipal = new WindowsPrincipal(oCurrent);

            try
            {
                oPrincipal.IsInRole(WindowsBuiltInRole.User);
                bIsAdmin = oPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
                
            }
            catch (UnauthorizedAccessException oErr)
            {
                String csOErr = oErr.Message;
                bIsAdmin = false;              
            }
            catch (Exception oErr)
            {
                String csOErr = oErr.Message;
                bIsAdmin = false;
            }

            // This assigns rather than appends, so it starts the report and replaces anything
            // written before it.
            if (bIsAdmin==false && bSilent==false)
            {
                textBox2.Text = String.Format("User {0} is not in administrators group. Checking for right permissions!\n", csUser);
            }

            //Check if virtual storage is turned ON.
            int iIsUACEnablen = -1;
            try
            {
                // A missing EnableLUA value gives the default 0. A missing key makes GetValue
                // return null, the unboxing cast throws, and the catch also leaves 0, so UAC
                // counts as off whenever the setting can't be read.
                iIsUACEnablen = (int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", 0);
            }
            catch (Exception oError)
            {
                String osMsg = oError.Message;
                iIsUACEnablen = 0;
            }
           
            // Counts how many of the seven listed files exist in the VirtualStore folder, from 0
            // to 7. It decides between return codes 4 and 3, or 2 and 1.
            int iRelevantFilesFound = 0;
            if (iIsUACEnablen==0)
            {
                if (bSilent == false)
                {
                    textBox2.Text = textBox2.Text + "VirtualStore is turned off. No need to worry about copied data. Checking permissions on root folder." + System.Environment.NewLine;
                }
            }
            else
            {
                if (bSilent == false)
                {
                    textBox2.Text = textBox2.Text + "VirtualStore is turned on. You realy need to check what is hiding in those files." + System.Environment.NewLine;
                }
                
                //Lets see what is copied and check relevant files
                String csVirtualStorePath=System.Environment.GetEnvironmentVariable("LocalAppData");
                // Drops everything up to the first backslash to get the path relative to the
                // drive. "C:\Apps\Client" becomes "Apps\Client", giving LocalAppData +
                // "\VirtualStore\Apps\Client". A path with no backslash is kept whole, because
                // IndexOf returns -1.
                csVirtualFolder = csFolder.Substring(csFolder.IndexOf('\\') + 1);
                csVirtualFolder = csVirtualStorePath + "\\VirtualStore\\" + csVirtualFolder;

                //Check if virtual folder exists first
                if (Directory.Exists(csVirtualFolder))
                {
                    String csFile = "";

                    //Check:                            
                    // .ebankAuthentication.dat
                    // PERSONALEBANK.mdb
                    // EIMENIK.mdb
                    // PERSONALEBANK.accdb
                    // EIMENIK.accdb
                    // issuerRendalorEBank.dat
                    // \sifranti\sifrant_trzisc.dat

                    csFile = csVirtualFolder + "\\.ebankAuthentication.dat";
                    if (File.Exists(csFile))
                    {
                        // getSizeKb gives the size shown: a character count, or the byte size when
                        // the client holds the file exclusively.
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));
                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }

                        // Each file found counts once. The same steps repeat below for the other
                        // names, including one in the sifranti subfolder.
                        iRelevantFilesFound++;
                    }

                    csFile = csVirtualFolder + "\\PERSONALEBANK.mdb";
                    if (File.Exists(csFile))
                    {
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));
                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }

                        iRelevantFilesFound++;
                    }

                    csFile = csVirtualFolder + "\\EIMENIK.mdb";
                    if (File.Exists(csFile))
                    {
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));
                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }
                        
                        iRelevantFilesFound++;
                    }

                    csFile = csVirtualFolder + "\\PERSONALEBANK.accdb";
                    if (File.Exists(csFile))
                    {
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));
                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }
                        
                        iRelevantFilesFound++;
                    }

                    csFile = csVirtualFolder + "\\EIMENIK.accdb";
                    if (File.Exists(csFile))
                    {
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));
                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }
                        iRelevantFilesFound++;
                    }

                    csFile = csVirtualFolder + "\\issuerRendalorEBank.dat";
                    if (File.Exists(csFile))
                    {
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));
                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }
                        
                        iRelevantFilesFound++;
                    }

                    csFile = csVirtualFolder + "\\sifranti\\sifrant_trzisc.dat";
                    if (File.Exists(csFile))
                    {
                        String csMsg = String.Format(" - VirtualStore is turned on. Relevant file :{0} - date {1} - size {2} kb\n", csFile, File.GetLastWriteTime(csFile).ToString(), getSizeKb(csFile));

                        if (bSilent == false)
                        {
                            textBox2.Text = textBox2.Text + csMsg;
                        }
                        
                        iRelevantFilesFound++;
                    }
                }
                else
                {
                    if (bSilent == false)
                    {
                        textBox2.Text = textBox2.Text + "VirtualStore is turned on, but virtual folder does not exists." + System.Environment.NewLine;
                    }
                }
            }

            // This notice only depends on copies existing and is shown before the permission
            // result.
            if (iRelevantFilesFound > 0 && bSilent == false)
            {
                textBox2.Text = textBox2.Text + "VirtualStore is turned on. Please check virtual store content and move to installation of e-bank." + System.Environment.NewLine;
            }

            ////check permissions to root install folder
            bool bWritePermission = false;

            // Inspects the folder's explicit and inherited rules with identities translated to
            // account names, so they can be compared as text with the user and group names. If
            // reading the ACL throws UnauthorizedAccessException, the user counts as lacking
            // access and no test file is written.
            try
            {
               

                DirectorySecurity dSecurity = Directory.GetAccessControl(csFolder);
                // The result is decided per matching rule in the order returned. Each Allow rule
                // for the user or a group sets the flag, and the first matching Deny clears it and
                // ends the loop. For example, rules Allow(Users) then Deny(user) end false, while
                // Deny(Everyone) alone, with Everyone not among the user's groups, leaves false
                // with nothing matched.
                foreach (FileSystemAccessRule rule in dSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
                {
                    String csUserName = new SecurityIdentifier(oCurrent.User.ToString()).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                    bool bIsMemberOfGroup = false;
                    IdentityReference aceSid = rule.IdentityReference;

                    // A rule matches when its identity equals any translated group name or the
                    // user's own account name. The user name is checked inside this loop, so a
                    // user with no groups never matches.
                    for (int iGroup = 0; iGroup < oCurrent.Groups.Count; iGroup++)
                    {
                        // A group SID that has no account name keeps its SID string, the form
                        // GetAccessRules gives an ACE it cannot translate.
                        String csGroupName = oCurrent.Groups[iGroup].ToString();
                        try
                        {
                            csGroupName = new SecurityIdentifier(csGroupName).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                        }
                        catch (IdentityNotMappedException oErr)
                        {
                            String csOErr = oErr.Message;
                        }

                        if (csGroupName == aceSid.ToString() || csUserName == aceSid.ToString())
                        {
                            bIsMemberOfGroup = true;
                            break;
                        }
                    }

                    // Only the rule's type is checked, not which rights it grants, so any matching
                    // Allow rule counts.
                    if (bIsMemberOfGroup == true)
                    {
                        if (rule.AccessControlType == AccessControlType.Allow)
                        {
                            bWritePermission = true;
                        }
                        else if (rule.AccessControlType == AccessControlType.Deny)
                        {
                            bWritePermission = false;
                            break;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException oErr)
            {
                String csOErr = oErr.Message;
                bWritePermission = false;
            }


            //check if permissions really did work
            if (bWritePermission == true)
            {
                //Create test
                String csFile = csFolder + "\\TestFile.test";
                // The access rules only suggest access. Creating, rewriting and appending a real
                // file in the folder confirms it, and any IOException or
                // UnauthorizedAccessException on the way clears the flag.
                try
                {
                    FileStream otFs = File.Create(csFile, 100);

                    if (otFs != null)
                    {
                        otFs.Close();    
                    }

                    //Check if VirtualStore works   
                    if (iIsUACEnablen > 0)
                    {
                        String csVirtualStorePath = System.Environment.GetEnvironmentVariable("LocalAppData");
                        String csAppData = csFolder.Substring(csFolder.IndexOf('\\') + 1);
                        csAppData = csVirtualStorePath + "\\VirtualStore\\" + csAppData + "\\TestFile.test";

                        // With UAC on, a write into a protected folder can be redirected. A test
                        // file that is missing from the folder but present in the VirtualStore
                        // mirror means the write never reached the folder, so both copies are
                        // removed and the user counts as lacking access.
                        if ((File.Exists(csFile) == false) && (File.Exists(csAppData) == true))
                        {
                            bWritePermission = false;
                            File.Delete(csFile);
                            File.Delete(csAppData);
                        }
                    }

                    //Check other stuff
                    if (bWritePermission == true)
                    {
                        // The file is deleted and written again with a known string, then read
                        // back. A mismatch on that first read clears the flag, and a file missing
                        // at this point also counts as no access.
                        if (File.Exists(csFile))
                        {
                            String csAlphabet = "ThisIsTestStringToCheckIfUserHasEnoughPermissions0123456789!#$%&/()=?*";
                            File.Delete(csFile);
                            File.WriteAllText(csFile, csAlphabet);

                            if (File.ReadAllText(csFile) == csAlphabet)
                            {
                                // Appending then checks that the file holds the string twice,
                                // testing modify access as well as create.
                                File.AppendAllText(csFile, csAlphabet);

                                String csAlphabetx2 = csAlphabet + csAlphabet;
                                if (File.ReadAllText(csFile) == csAlphabetx2)
                                {
                                    bWritePermission = true;
                                }
                            }
                            else
                            {
                                bWritePermission = false;
                            }
                        }
                        else
                        {
                            bWritePermission = false;
                        }

                        // The test file is removed after the checks, so a successful run leaves
                        // nothing in the folder.
                        File.Delete(csFile);
                    }  
                }
                catch (IOException oErr)
                {
                    String csOErr = oErr.Message;
                    bWritePermission = false;
                }
                catch (UnauthorizedAccessException oErr)
                {
                    String csOErr = oErr.Message;
                    bWritePermission = false;
                }
                

            }

            // The return code combines the write result with what was found in VirtualStore and
            // whether UAC is on, as listed above checkPer.
            if (bWritePermission==false)
            {
                if (bSilent == false)
                {
                    textBox2.Text = textBox2.Text + "To low permissions for properly work with RENDALOR-E bank. User need read, write, modify (and off course execute)";
                }

                // Copies found take priority over the UAC state, giving 4 even when UAC is on.
                if (iRelevantFilesFound > 0)
                {
                    return 4;
                }
                else
                {
                    if (iIsUACEnablen > 0)
                    {
                        return 3;
                    }
                    else
                    {
                        return 5;
                    }
                }

            }
            else
            {
                // Reached only when the test file was created and read back with the expected
                // text.
                if (bSilent == false)
                {
                    textBox2.Text = textBox2.Text + "You have enough permissions to properly work with RENDALOR-E bank client.";
                }

                if (iRelevantFilesFound > 0)
                {
                    return 2;
                }
                else
                {
                    if (iIsUACEnablen > 0)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }

            }
        }
    }
}
