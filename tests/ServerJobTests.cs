/*
 * Runs the server-inspection calls of the Java `ps` object in a JVM against the WMI servers that
 * `StandIn.Start` loads from `Servers`. Volume and culture calls return their values directly. CPU
 * and memory calls send rows to the listener, add to the `monitor` list and report failures
 * through `errors`, with the last argument naming the runspace used.
 */
using Xunit;

namespace Tests
{
    /// <summary>
    /// P26–P29 (InvokeCmd) through a real JVM, libPowershellData.so and the WMI stand-in.
    /// </summary>
    public class ServerJobTests
    {
        /// <summary>
        /// SRV02 lacks virtual-memory values and processor power capabilities, and only one of
        /// SRV01's processors lists capabilities. This shows how missing values print.
        /// </summary>
        private const string Servers = """
            { "Servers": [
                { "Name": "SRV01",
                  "Volumes": [ { "DriveLetter": "C:", "FreeSpace": 100 }, { "DriveLetter": "D:", "FreeSpace": 800 }, { "DriveLetter": "E:", "FreeSpace": 50 } ],
                  "OperatingSystem": { "Locale": "0409", "TotalVisibleMemorySize": 16777216, "FreePhysicalMemory": 4194304, "TotalVirtualMemorySize": 20971520, "FreeVirtualMemory": 8388608 },
                  "Processors": [ { "DeviceID": "CPU0", "LoadPercentage": 12, "PowerManagementCapabilities": [1, 3] }, { "DeviceID": "CPU1", "LoadPercentage": 30 } ] },
                { "Name": "SRV02",
                  "Volumes": [ { "DriveLetter": "C:", "FreeSpace": 8 } ],
                  "OperatingSystem": { "Locale": "0407", "TotalVisibleMemorySize": 8388608, "FreePhysicalMemory": 1048576 },
                  "Processors": [ { "DeviceID": "CPU0", "LoadPercentage": 75 } ] }
            ] }
            """;

        [Fact]
        public void GetVolumeSizeReturnsOnlyTheAskedDrivesOfEachServer()
        {
            StandIn.Start(Servers);
            // C: and E: are requested, so SRV01's D: is dropped. SRV02 has only C:, so it returns
            // one row.
            string output = JavaJob.Run("""
                for (String server : new String[] { "SRV01", "SRV02" })
                    for (Object row : ps.getVolumeSizeNative(creds, server, new String[] { "C:", "E:" }, new String[] { "DriveLetter", "FreeSpace" }, "wmi"))
                        System.out.println(server + " " + new TreeMap<Object, Object>((Map) row));
                """);

            Assert.Equal("SRV01 {DriveLetter=C:, FreeSpace=100}\nSRV01 {DriveLetter=E:, FreeSpace=50}\nSRV02 {DriveLetter=C:, FreeSpace=8}\n", output);
        }

        [Fact]
        public void GetCultureReturnsTheCultureOfEachServersLocale()
        {
            StandIn.Start(Servers);
            string output = JavaJob.Run("""
                System.out.println(ps.getCultureNative(creds, "SRV01", "wmi") + " " + ps.getCultureNative(creds, "SRV02", "wmi"));
                """);

            // The two cultures come back in call order, separated by the space the snippet adds.
            Assert.Equal("en-US de-DE\n", output);
        }

        [Fact]
        public void GetCpuDetailsRunsTheScriptInTheRunspaceOfThatName()
        {
            StandIn.Start(Servers);
            // $runs counts the runs in a runspace: the second call under "wmi" finds it set.
            string output = JavaJob.Run("""
                String script = "$runs++; Get-WmiObject Win32_Processor -ComputerName $ComputerName -Credential $Credential | Select-Object DeviceID, LoadPercentage, PowerManagementCapabilities, @{ n = 'Runs'; e = { $runs } }, @{ n = 'User'; e = { $Credential.UserName } }";
                ArrayList monitor = new ArrayList();
                ps.getNativeCPUDetails(creds, "SRV01", monitor, errors, listener, script, "wmi");
                ps.getNativeCPUDetails(creds, "SRV02", monitor, errors, listener, script, "wmi");
                ps.getNativeCPUDetails(creds, "SRV02", monitor, errors, listener, script, "other");
                System.out.println("monitor " + monitor.size());
                """);

            // Runs is 1 on SRV01 and 2 on the second "wmi" call, since both share the "wmi"
            // runspace. The "other" runspace starts again at 1. Capability arrays are joined with
            // trailing ";", and absent ones print empty. `monitor` ends with 4 entries, matching
            // the four rows.
            Assert.Equal("row {DeviceID=CPU0, LoadPercentage=12, PowerManagementCapabilities=1;3;, Runs=1, User=CONTOSO\\admin}\nrow {DeviceID=CPU1, LoadPercentage=30, PowerManagementCapabilities=, Runs=1, User=CONTOSO\\admin}\n"
                + "row {DeviceID=CPU0, LoadPercentage=75, PowerManagementCapabilities=, Runs=2, User=CONTOSO\\admin}\nrow {DeviceID=CPU0, LoadPercentage=75, PowerManagementCapabilities=, Runs=1, User=CONTOSO\\admin}\nmonitor 4\n", output);
        }

        [Fact]
        public void GetMemoryDetailsSendsEachServersMemoryAndReportsAnUnknownServer()
        {
            StandIn.Start(Servers);
            // NOSUCH is not a known server, so it sits between two valid ones to show the loop
            // continues past a failure.
            string output = JavaJob.Run("""
                ArrayList monitor = new ArrayList();
                for (String server : new String[] { "SRV01", "NOSUCH", "SRV02" })
                    ps.getNativeMemoryDetails(creds, server, monitor, errors, listener, "wmi");
                System.out.println("monitor " + monitor.size());
                """);

            // Missing values print as empty, `monitor` counts only the two servers that answered,
            // and the NOSUCH error appears last in the output.
            Assert.Equal("row {FreePhysicalMemory=4194304, FreeVirtualMemory=8388608, TotalVirtualMemorySize=20971520, TotalVisibleMemorySize=16777216}\n"
                + "row {FreePhysicalMemory=1048576, FreeVirtualMemory=, TotalVirtualMemorySize=, TotalVisibleMemorySize=8388608}\nmonitor 2\n"
                + "error NOSUCH|ERROR|COMMAND_FAILED|PowerShell|Command|The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)\n", output);
        }
    }
}
