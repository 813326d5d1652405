// Stand-in for Windows PowerShell 5.1's RunspaceConfiguration, which PowerShell 7 lacks: the
// members this code calls. A snap-in is the module of that name found on PSModulePath, imported
// into the InitialSessionState that the configuration holds.
using System.Management.Automation.Runspaces;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public InitialSessionState InitialSessionState { get; } = InitialSessionState.CreateDefault();

        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            using (PowerShell ps = PowerShell.Create())
            {
                if (ps.AddCommand("Get-Module").AddParameter("ListAvailable").AddParameter("Name", name).Invoke().Count == 0)
                {
                    warning = new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
                    return null;
                }
            }
            InitialSessionState.ImportPSModule(name);
            return null;
        }
    }

    public static class RunspaceConfigurationFactory
    {
        extension(RunspaceFactory)
        {
            public static Runspace CreateRunspace(RunspaceConfiguration configuration) => RunspaceFactory.CreateRunspace(configuration.InitialSessionState);
        }
    }
}
