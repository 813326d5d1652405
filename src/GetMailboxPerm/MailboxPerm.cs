/*
 * Runs Exchange management PowerShell commands either in-process, by loading the Exchange snap-in
 * into a local runspace, or through a remote Exchange session opened over HTTP, and returns each
 * command's output as one string. The isEmsInstalled flag fixed at construction picks the path:
 * executeCommand sends to executeLocalCommmand or executeRemoteCommand, and each of those calls
 * initializeRunspace whenever runSpace is null. Remote setup creates a PSSession, stores it in the
 * runspace variable $session and imports a fixed set of cmdlets from it. The runSpace and
 * powershell fields are shared by every later call until closeRunSpace tears them down. Failures
 * reach the caller as status strings such as "Invalid", "EMS", "NoPrivileges" or "EMSError"
 * followed by the exception text, and each step is appended to a log file.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Threading;
using System.Text;

namespace GetMailboxPerm
{
    public class MailboxPerm
    {
        private string snapInName;
        private string logPath;
        private Boolean isEmsInstalled;
        /// <summary>
        /// Endpoint built only by the remote constructor; it stays null for local use and with the
        /// parameterless constructor.
        /// </summary>
        private Uri uri = null;
        /// <summary>
        /// Managed thread ID of the constructing thread, written into each log line; calls made
        /// later from other threads still log this value.
        /// </summary>
        private int threadId = 0;
        public RunspaceConfiguration runSpaceConfig = null;
        public Runspace runSpace = null;
        /// <summary>
        /// rmcommand holds the last command handed to the shared powershell object below.
        /// </summary>
        private PSCommand rmcommand = null;
        /// <summary>
        /// Created once per remote session in createRemotePowershell and reused for every remote
        /// command by replacing its Commands.
        /// </summary>
        private PowerShell powershell = null;

        /// <summary>
        /// Null when no user name is given, in which case New-PSSession runs without an explicit
        /// Credential parameter.
        /// </summary>
        private PSCredential creds;

        /// <summary>
        /// Sets only the snap-in name; logPath, uri and creds stay null and isEmsInstalled stays
        /// false, so executeCommand would take the remote path.
        /// </summary>
        public MailboxPerm()
        {
            snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";
        }

        /* Constructor for local registertion of snapin*/
        public MailboxPerm(string logPath, Boolean isEmsInstalled, string emsSnapIn)
        {
            this.threadId = Thread.CurrentThread.ManagedThreadId;
            this.logPath = logPath;
            if (emsSnapIn != null) this.snapInName = emsSnapIn;
            else this.snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";
            // A null user name makes setCredential clear creds, so the local path never carries
            // credentials.
            setCredential(null,null,null);
            this.isEmsInstalled = isEmsInstalled;
        }

        /*Constructor for remote registration of snapin*/
        public MailboxPerm(string logPath, string serverName, string userName, string password,string domainName, Boolean isEmsInstalled)
        {

            this.threadId = Thread.CurrentThread.ManagedThreadId;
            this.logPath = logPath;
            // Credentials are built before the log lines below; only the domain-qualified user
            // name is logged, never the password.
            setCredential(domainName,userName, password);
            log("Initializing remoteShell variables");
            log("Remote serverName:" + serverName);
            log("logPath:" + logPath);
            log("userName:" + userName);
            log("domainName:" + domainName);
            log("isEmsInstalled:" + isEmsInstalled);
            uri = new Uri("http://" + serverName + "/powershell?serializationLevel=Full");

            this.isEmsInstalled = isEmsInstalled;

        }

        private void setCredential(string domainName, string userName, string password)
        {
            if (userName != null && !userName.Equals(""))
            {
                SecureString SecurePassword = new SecureString();

                for (int i = 0; i < password.Length; i++)
                {
                    SecurePassword.AppendChar(password[i]);
                }

                string fDomainName = domainName + "\\" + userName;

                this.creds = new PSCredential(fDomainName, SecurePassword);

                log("credential :" + fDomainName);
            }
            else
            {
                this.creds = null;
            }
        }

        /**write logs to file*/
        private void log(string message)
        {
            // Opens, appends one line and closes the file for each message, so no handle is kept
            // between calls; any failure, such as a missing logs folder, is swallowed so logging
            // never interrupts a command.
            StreamWriter writer = null;
            try
            {
                // With logPath "C:\app" on Windows this writes to
                // "C:\app\logs\PowerShellLogs.txt".
                writer = File.AppendText(logPath + Path.DirectorySeparatorChar + "logs" + Path.DirectorySeparatorChar + "PowerShellLogs.txt");
                writer.WriteLine(DateTime.Now + " : Thread ID - " + threadId + " : " + message);
            }
            catch (Exception) { }
            finally
            {
                if (writer != null)
                    writer.Close();
            }

        }

        /**Initialize runspace, to run power shell commands*/
        private void initializeRunspace()
        {
            // On the local path, a snap-in load error makes the method return with runSpace still
            // null, so the next command attempts initialization again.
            if (isEmsInstalled)
            {
                log("Local powershell initialization Starts");
                runSpaceConfig = RunspaceConfiguration.Create();
                PSSnapInException PssException;
                PSSnapInInfo PSInfo = runSpaceConfig.AddPSSnapIn(snapInName, out PssException);

                if (PssException != null)
                {
                    log(PssException.Message);
                    return;
                }
                else
                {
                    runSpace = RunspaceFactory.CreateRunspace(runSpaceConfig);
                    runSpace.Open();

                    log("Local powershell initialization ends");
                }
            }
            else
            {
                log("Remote powershell initialization Starts");
                //Remote Powershell session
                runSpace = RunspaceFactory.CreateRunspace();
                // runSpace is assigned and opened before the session commands run so that the
                // nested executeRemoteCommand calls find a non-null runspace and do not re-enter
                // initialization.
                runSpace.Open();
                try
                {
                    createRemotePowershell();
                    // Process scope lets the proxy module generated by Import-PSSession load
                    // without changing the machine-wide policy.
                    executeRemoteCommand("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process", true);
                    // executeRemoteCommand turns a NoPrivileges exception into its returned
                    // string, which is why the result is compared below instead of relying on a
                    // throw; only the six listed cmdlets become callable locally.
                    string result = executeRemoteCommand("Import-PSSession -Session $session -CommandName 'Get-MailboxPermission' ,'Get-MailboxDatabase','Add-ADPermission', 'Get-ADPermission', 'Set-EventLogLevel', 'Get-EventLogLevel'", true);
                    // A "NoPrivileges" result is raised again as an exception, and a failed session
                    // or import closes the runspace, so later commands initialize again instead of
                    // reusing it as ready.
                    if (result.Equals("NoPrivileges"))
                    {
                        log("Unable to import session since the user is not belong to Organization Management Group");
                        throw new Exception("NoPrivileges");
                    }
                }
                catch (Exception)
                {
                    // Tears down the partly built session before rethrowing to the catch of the
                    // command method that triggered initialization.
                    closeRunSpace();
                    throw;
                }
                log("Remote powershell initialization ends");
            }
        }

        /**create remote power shell session*/
        public void createRemotePowershell()
        {
            // Requires runSpace to be open. Any count other than exactly one returned session is a
            // failure: error messages about missing role assignment or a bad logon become
            // "NoPrivileges", and anything else becomes the "Unexpected number" message that
            // executeRemoteCommand maps to "remoteShell Failed".
            powershell = PowerShell.Create();
            powershell.Runspace = runSpace;
            PSCommand cmd = new PSCommand();
            cmd.AddCommand("New-PSSession");
            cmd.AddParameter("ConfigurationName", "Microsoft.Exchange");
            cmd.AddParameter("ConnectionUri", uri);

            //setting powershell credentials is not effective, use this instead if you know user name/password
            if (creds != null)
                cmd.AddParameter("Credential", creds);
                

            cmd.AddParameter("Authentication", "kerberos");


            System.Management.Automation.Remoting.PSSessionOption sessionOption = new System.Management.Automation.Remoting.PSSessionOption();
            cmd.AddParameter("SessionOption", sessionOption);
            powershell.Commands = cmd;

            var remoteRSCollection = powershell.Invoke<PSSession>();

            log("Remote Powershell Count: " + remoteRSCollection.Count);

            if (remoteRSCollection.Count != 1)
            {
                Collection<ErrorRecord> errors = powershell.Streams.Error.ReadAll();
                if (errors != null && errors.Count > 0)
                {
                    foreach (ErrorRecord e in errors)
                    {
                        log("CreateRemotePowershell ERROR:  " + e.Exception.Message);
                        if (e.Exception.Message.Contains("isn't assigned to any management roles") || e.Exception.Message.Contains("The user name or password is incorrect") || e.Exception.Message.Contains("Logon failure: unknown user name or bad password"))
                        {
                            throw new Exception("NoPrivileges");
                        }
                    }
                }
                throw new Exception("Unexpected number of Remote Runspace connections returned.");
            }

            // Stores the session as $session in the local runspace, the name the Import-PSSession
            // and Remove-PSSession scripts refer to.
            cmd = new PSCommand();
            cmd.AddCommand("Set-Variable");
            cmd.AddParameter("Name", "session");
            cmd.AddParameter("Value", remoteRSCollection[0]);

            powershell.Commands = cmd;
            powershell.Invoke();
        }

        /*close powershell session*/
        public void closeRunSpace()
        {

            // Returns without action when no runspace exists, so a second call does nothing.
            if (runSpace != null)
            {
                if (isEmsInstalled)
                {
                    runSpace.Close();
                    runSpace.Dispose();
                    runSpace = null;
                    log("runspace disposed");
                }
                else //Remote shell
                {
                    disposeRunSpace();
                }
            }
        }

        private void disposeRunSpace()
        {

            // Removes the remote session first, while runSpace and powershell still exist; this
            // runs through executeRemoteCommand, so a failure here is logged and returned as a
            // string rather than stopping the disposal.
            executeRemoteCommand("Remove-PSSession $session", true);
            powershell.Dispose();
            powershell = null;
            runSpace.Close();
            runSpace.Dispose();
            runSpace = null;
            log("runspace disposed & powershell obj disposed");
        }

        /**execute local commands*/
        string executeLocalCommmand(string command)
        {
            try
            {
                if (runSpace == null)
                {
                    initializeRunspace();
                }
                using Pipeline pipeline = runSpace.CreatePipeline();


                // Piping through Out-String turns the result objects into formatted text, so
                // concatenating them gives the readable output of the script.
                pipeline.Commands.AddScript(command);
                pipeline.Commands.Add("Out-String");


                Collection<PSObject> results = pipeline.Invoke();
                // Non-terminating errors are only logged; whatever text the pipeline produced is
                // still returned.
                if (pipeline.Error != null && pipeline.Error.Count > 0)
                {
                    foreach (var err in pipeline.Error.ReadToEnd())
                    {
                        log("ExecuteLocalCommand ERROR:  " + command + " - " + err);
                    }
                }

                StringBuilder stringBuilder = new StringBuilder();
                foreach (PSObject obj in results)
                {
                    stringBuilder.Append(obj);
                }
                return stringBuilder.ToString();

            }
            catch (System.Management.Automation.CmdletInvocationException ex1)
            {
                log("CmdletInvocationException  -   " + command + "  -   " + ex1.Message);
                // Cmdlet, parse, binding and unknown-command failures all map to "Invalid", while
                // PSArgumentException maps to "EMS".
                return "Invalid";
            }
            catch (ParseException ex2)
            {
                log("ParseException  -   " + command + "  -   " + ex2.Message);
                return "Invalid";
            }
            catch (ParameterBindingException ex3)
            {
                log("ParameterBindingException  -   " + command + "  -   " + ex3.Message);
                return "Invalid";
            }
            catch (CommandNotFoundException ex4)
            {
                log("CommandNotFoundException  -   " + command + "  -   " + ex4.Message);
                return "Invalid";
            }
            catch (PSArgumentException ex5)
            {
                log("PSArgumentException  -   " + command + "  -   " + ex5.Message);
                return "EMS";
            }
            catch (Exception ex)
            {
                // An exception whose message is exactly NoPrivileges becomes that status; any
                // other yields "EMSError" followed by the exception's full ToString text.
                if (ex.Message.Equals("NoPrivileges"))
                {
                    log("The user which we gave in Organization page doesn't have a Privileges to run command");
                    return "NoPrivileges";
                }
                else
                {
                    log("Exception  -   " + command + "  -   " + ex.Message);
                    return "EMSError" + ex;
                }
            }
        }

        /**execute remote command*/
        string executeRemoteCommand(string shellcommand, Boolean retryOnSessionExpiry)
        {
            try
            {
                if (runSpace == null)
                {
                    initializeRunspace();
                }
                // Assigning a new PSCommand to the shared powershell object replaces whatever
                // command it ran before.
                rmcommand = new PSCommand();
                rmcommand.AddScript(shellcommand);
                rmcommand.Commands.Add("Out-String");

                powershell.Commands = rmcommand;
                Collection<PSObject> rsRemoteCMD = powershell.Invoke();
                //Check for any error objects stored in Error Stream
                Collection<ErrorRecord> errors = powershell.Streams.Error.ReadAll();
                // ReadAll empties the error stream, so errors from this command are not seen again
                // by the next command on the shared object.
                if (errors != null && errors.Count > 0)
                {
                    foreach (ErrorRecord e in errors)
                    {
                        log("ExecuteRemoteCommand ERROR:  " + shellcommand + " - " + e.Exception.Message);
                        // An unavailable Information Store ends the loop and returns
                        // "ExInfoStoreDown" at once, ignoring any later error records.
                        if (e.Exception.Message.Contains("Make sure that the network is connected and that the Exchange Information Store is running"))
                        {
                            log("Gathering Stopped ExecuteRemoteCommand since Exchange Information Store Service is down");
                            return "ExInfoStoreDown";
                        }

                        // Both wordings of the empty Get-Command result are treated as missing
                        // rights; the throw is caught below and returned as "NoPrivileges".
                        if (e.Exception.Message.Contains("Executing Get-Command command in remote session didn't return any results"))
                        {
                            throw new Exception("NoPrivileges");
                        }

                        if (e.Exception.Message.Contains("Running the Get-Command command in a remote session returned no results"))
                        {
                            throw new Exception("NoPrivileges");
                        }
                    }
                }

                StringBuilder stringBuilder = new StringBuilder();
                foreach (PSObject obj in rsRemoteCMD)
                {
                    stringBuilder.Append(obj);
                }
                return stringBuilder.ToString();

            }
            catch (System.Management.Automation.CmdletInvocationException ex1)
            {
                log("RemotePowershell: CmdletInvocationException  -   " + shellcommand + "  -   " + ex1.Message);
                return "Invalid";
            }
            catch (ParseException ex2)
            {
                log("RemotePowershell: ParseException  -   " + shellcommand + "  -   " + ex2.Message);
                return "Invalid";
            }
            catch (ParameterBindingException ex3)
            {
                log("RemotePowershell: ParameterBindingException  -   " + shellcommand + "  -   " + ex3.Message);
                return "Invalid";
            }
            catch (CommandNotFoundException ex4)
            {
                log("RemotePowershell: CommandNotFoundException  -   " + shellcommand + "  -   " + ex4.Message);
                return "Invalid";
            }
            catch (PSArgumentException ex5)
            {
                log("RemotePowershell: PSArgumentException  -   " + shellcommand + "  -   " + ex5.Message);
                return "EMS";
            }
            catch (Exception ex)
            {
                // This message comes from createRemotePowershell when lazy initialization cannot
                // open exactly one session.
                if (ex.Message.Equals("Unexpected number of Remote Runspace connections returned."))
                {
                    log("remoteShell cannot be established");
                    return "remoteShell Failed";
                }
                // With retry enabled, a PromptForCredential message rebuilds the whole runspace
                // and runs the command once more with retry off, so at most one rebuild happens
                // per call.
                if (ex.Message.Contains("PromptForCredential") && retryOnSessionExpiry)
                {
                    log("Session Expired reinitializing runspace");
                    //The credentials passed in are invalid or the credential have expired.
                    try
                    {
                        closeRunSpace();
                        initializeRunspace();
                        log("Session Expired runspace reinitialized");
                        return executeRemoteCommand(shellcommand, false);
                    }
                    //PSArgumentException thrown from here mean the remoteShell server is down or the server is re-booted recently and the Information Store service has not yet started
                    catch (Exception ex1)
                    {
                        // Only a failed session creation is reported as "remoteShell Failed" here;
                        // any other failure during the retry falls through to the general
                        // "EMSError" result built from the original exception.
                        if (ex1.Message.Equals("Unexpected number of Remote Runspace connections returned."))
                        {
                            log("Session Expired: remoteShell cannot be established - " + shellcommand + "  -   " + ex1.Message);
                            closeRunSpace();
                            return "remoteShell Failed";
                        }
                    }
                }
                else if (ex.Message.Equals("NoPrivileges"))
                {
                    log("The user which we gave in Organization page doesn't have a Privileges to run command");
                    return "NoPrivileges";
                }


                log("RemotePowershell: Exception  -   " + shellcommand + "  -   " + ex.Message);
                return "EMSError" + ex;
            }
        }

        /**execute command - local/remote*/
        public string executeCommand(string shellcommand)
        {
            // Entry point for callers; the mode fixed at construction decides the path, and only
            // remote commands get the session-expiry retry.
            string result = null;
            if (isEmsInstalled)
            {
                log("Local Command: " + shellcommand);
                result = executeLocalCommmand(shellcommand);
            }
            else
            {
                log("Remote Command: " + shellcommand);
                result = executeRemoteCommand(shellcommand, true);
            }
            return result;
        }
    }
}
