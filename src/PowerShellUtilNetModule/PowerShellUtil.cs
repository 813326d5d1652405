/*
 * Runs PowerShell script text in a runspace that has one configured snap-in loaded, and returns
 * the formatted output as a single string or a fixed marker string on failure. executeCommmand
 * opens the runspace through initializeRunspace on first use and keeps it in the public runSpace
 * field across calls, while closeRunSpace releases it. executeMbxCommmand builds a
 * Get-MailboxPermission script with the identity escaped by quoteLiteral. Messages are appended to
 * a text file, and any logging error is swallowed.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.ObjectModel;
using System.Management.Automation;

using System.Management.Automation.Runspaces;

namespace PowerShellUtilNetModule
{
    public class PowerShellUtil
    {
        private string snapInName;
        private string logPath;
        public RunspaceConfiguration runSpaceConfig;
        public Runspace runSpace;

        /// <summary>
        /// logPath stays null here, so log concatenates it as an empty string and the path starts
        /// with the separator.
        /// </summary>
        public PowerShellUtil()
        {

            this.snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";
        }


        public PowerShellUtil(string exchangeSnapIn, string logpath)
        {

            this.snapInName = exchangeSnapIn;
            this.logPath = logpath;
            log("Exchange SnaipIn is: "+exchangeSnapIn);
        }


       private void log(string message)
        {
            StreamWriter sw = null;

            try
            {


                // For logPath "C:\app" this appends to "C:\app\logs\PowerShellLogs.txt"; the logs
                // folder is not created, so if it is absent AppendText throws and the message is
                // dropped.
                sw = File.AppendText(logPath + Path.DirectorySeparatorChar + "logs" + Path.DirectorySeparatorChar + "PowerShellLogs.txt");

                sw.WriteLine(DateTime.Now + ":" + message);

            }
            catch (Exception)
            { }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

       public void initializeRunspace()
        {
            this.runSpaceConfig = RunspaceConfiguration.Create();
            PSSnapInException snapInException;
            PSSnapInInfo info = this.runSpaceConfig.AddPSSnapIn(snapInName, out snapInException);
            // On a snap-in error runSpace stays null, so executeCommmand's CreatePipeline call
            // throws and the general catch returns "EMSError".
            if (snapInException != null)
            {
                log(snapInException.Message);
            }
            else
            {

                this.runSpace = RunspaceFactory.CreateRunspace(this.runSpaceConfig);
                this.runSpace.Open();
            }
        }


       public void closeRunSpace()
        {
            if (this.runSpace != null)
            {
                this.runSpace.Close();
                // Clearing the field makes the next executeCommmand call open a fresh runspace.
                this.runSpace = null;
                log("runspace closed");
            }
        }


       public string executeCommmand(string command)
        {
            try
            {
                if (this.runSpace == null)
                {
                    initializeRunspace();
                }
                
                log("Command to be execute  -   " + command);
                using Pipeline pipe = runSpace.CreatePipeline();
                pipe.Commands.AddScript(command);
                // Out-String turns the results into formatted text, and the pieces are joined with
                // no separator.
                pipe.Commands.Add("Out-String");
                Collection<PSObject> results = pipe.Invoke();
                StringBuilder stringBuilder = new StringBuilder();
                foreach (PSObject obj in results)
                {
                    stringBuilder.Append(obj.ToString());
                }

                return stringBuilder.ToString();

            }catch (CmdletInvocationException ex)
            {
                log("CmdletInvocationException  -   " + command + "  -   " + ex.Message);
                return "Invalid";
            }
            catch (ParseException ex) {
                log("ParseException  -   " + command + "  -   " + ex.Message);
                return "Invalid";
            }
            catch (ParameterBindingException ex)
            {
                log("ParameterBindingException  -   " + command + "  -   " + ex.Message);
                return "Invalid";
            }
            catch (CommandNotFoundException ex)
            {
                log("CommandNotFoundException  -   " + command + "  -   " + ex.Message);
                return "Invalid";
            }
            catch (PSArgumentException ex)
            {
                log("PSArgumentException  -   " + command + "  -   " + ex.Message);
                return "EMS";
            }
            catch (Exception ex)
            {
                // A missing-role message returns "NoPrivileges" without logging; any other error
                // returns "EMSError" followed by the full exception text.
                if (ex.Message.Contains("isn't assigned to any management roles"))
                {
                    return "NoPrivileges";
                }

                log("Exception  -   " + command + "  -   " + ex.Message);
                return "EMSError" + ex;
            }

          
        }

     
        public string executeMbxCommmand(string mbxEmail)
        {
       
            string command = "Get-MailboxPermission -Identity '" + quoteLiteral(mbxEmail) + "' " + "| fl User, AccessRights,IsInherited,Deny";

            return executeCommmand(command);
        
        
        }

        /// <summary>
        /// Doubles the straight single quote and the curly single-quote variants, which PowerShell
        /// also accepts as quote marks, so "O'Neil" becomes "O''Neil" inside the quotes; null
        /// becomes an empty string.
        /// </summary>
        private static string quoteLiteral(string value)
        {
            if (value == null)
                return "";

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                sb.Append(c);
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
