/*
 * Calls CommonUtil and Exchange members that need a JNIEnv, using Jvm.Env from the shared
 * in-process JVM, and checks module lookup through PSModulePath and the static tables of
 * ExchangeRunSpaceCache.
 */
using System;
using System.IO;
using System.Collections;
using System.Management.Automation;
using PowershellData;
using Xunit;

namespace Tests
{
    /// <summary>
    /// L3 and L4: public calls that need a JNIEnv, made with the in-process JVM's.
    /// </summary>
    public unsafe class CommonUtilTests
    {
        [Fact]
        public void ModuleChecksFindOnlyInstalledModulesAndTheInternetCheckAnswersFalseWithoutCom()
        {
            StandIn.Start(StandIn.Org);
            Assert.False(CommonUtil.checkMsonlineModule());
            Assert.False(CommonUtil.checkAzureADModule());

            // A folder named MSOnline holding MSOnline.psm1, under a directory on PSModulePath, is
            // enough for checkMsonlineModule to answer true; no AzureAD folder is added.
            string modules = Path.Combine(Path.GetTempPath(), "psdata-modules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(modules, "MSOnline"));
            File.WriteAllText(Path.Combine(modules, "MSOnline", "MSOnline.psm1"), "function Connect-MsolService { }");
            string path = Environment.GetEnvironmentVariable("PSModulePath");
            Environment.SetEnvironmentVariable("PSModulePath", path + Path.PathSeparator + modules);
            try
            {
                Assert.True(CommonUtil.checkMsonlineModule());
                Assert.False(CommonUtil.checkAzureADModule());
            }
            finally
            {
                // PSModulePath is process-wide, so it is restored even when an assertion fails.
                Environment.SetEnvironmentVariable("PSModulePath", path);
            }

            Assert.False(new CommonUtil(Jvm.Env).checkInternetConnection());
        }

        [Fact]
        public void ExchangeRegistersTheStopFlagAndDropsACachedSessionThatIsNotOpen()
        {
            var util = new CommonUtil(Jvm.Env);
            // The constructor registers the report id in the static reportStopStatus as false, and
            // stopExchangeOperation sets it to true.
            var exchange = new Exchange(Jvm.Env, null, util.ConvertCSStringToJString("report-1"), null, false);
            Assert.Equal(false, ExchangeRunSpaceCache.reportStopStatus["report-1"]);
            exchange.stopExchangeOperation();
            Assert.Equal(true, ExchangeRunSpaceCache.reportStopStatus["report-1"]);

            // A cached PowerShell whose runspace was never opened makes checkSessionState answer
            // false and remove both the cached hash and the stop flag for that id.
            var cached = new Hashtable { ["powershell"] = PowerShell.Create() };
            ExchangeRunSpaceCache.addRunSpaceHash("report-2", cached);
            var reused = new Exchange(Jvm.Env, null, util.ConvertCSStringToJString("report-2"), null, false);
            Assert.False(reused.checkSessionState());
            Assert.Null(ExchangeRunSpaceCache.getRunspaceHash("report-2"));
            Assert.False(ExchangeRunSpaceCache.reportStopStatus.ContainsKey("report-2"));
        }
    }
}
