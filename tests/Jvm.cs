/*
 * Runs one JVM inside the test process and runs external commands. The static fields initialize in
 * textual order. JdkHome finds the JDK from the javac on PATH, Classes compiles the example
 * sources with that javac, and vm then loads libjvm with Classes as its class path, so Classes
 * must stay declared above vm. Env attaches whichever thread reads it to that VM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Tests
{
    /// <summary>
    /// A real JVM in the test process, started once through the JDK's invocation API with the
    /// example's compiled classes on its class path. Env gives the calling thread's JNIEnv.
    /// </summary>
    public static unsafe class Jvm
    {
        private struct JavaVMOption { public IntPtr optionString; public IntPtr extraInfo; }
        /// <summary>
        /// Laid out like JNI's JavaVMInitArgs; ignoreUnrecognized is left at zero, so an option the
        /// VM doesn't recognize makes creation fail rather than being skipped.
        /// </summary>
        private struct JavaVMInitArgs { public int version; public int nOptions; public JavaVMOption* options; public byte ignoreUnrecognized; }

        /// <summary>
        /// Finds javac through the shell and resolves symlinks to the real binary, then strips two
        /// directory levels, so &lt;jdk&gt;/bin/javac becomes &lt;jdk&gt;. Each read spawns two
        /// processes.
        /// </summary>
        public static string JdkHome => Path.GetDirectoryName(Path.GetDirectoryName(Run("readlink", "-f", Run("sh", "-c", "command -v javac").Trim()).Trim()));

        /// <summary>
        /// The example's Java classes, compiled once into a temporary folder.
        /// </summary>
        public static readonly string Classes = Compile();

        /// <summary>
        /// Points at the JavaVM, whose first word points at the invoke-interface function table. It
        /// is created once by the type initializer and is never destroyed.
        /// </summary>
        private static readonly void** vm = Create();

        public static JNIEnv_* Env
        {
            get
            {
                void* env;
                var attach = (delegate* unmanaged<void**, void**, void*, int>)(*(void***)vm)[4];
                // Slot 4 of the invoke table is AttachCurrentThread. Attaching an already attached
                // thread returns its existing JNIEnv, so repeated reads on one thread are fine. A
                // JNIEnv is only valid on the thread that obtained it.
                Assert(attach(vm, &env, null) == 0, "AttachCurrentThread failed");
                return (JNIEnv_*)env;
            }
        }

        private static string Compile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "psdata-classes-" + Guid.NewGuid().ToString("N"));
            string[] sources = Directory.GetFiles(Path.Combine(StandIn.Root, "example", "java", "com"), "*.java", SearchOption.AllDirectories);
            // All sources go to a single javac call, so classes that refer to each other resolve.
            // A compile error throws from the type initializer, and every later use of Jvm then
            // throws TypeInitializationException.
            Run("javac", ["-d", dir, .. sources]);
            return dir;
        }

        private static void** Create()
        {
            IntPtr jvm = NativeLibrary.Load(Path.Combine(JdkHome, "lib", "server", "libjvm.so"));
            var create = (delegate* unmanaged<void***, void**, JavaVMInitArgs*, int>)NativeLibrary.GetExport(jvm, "JNI_CreateJavaVM");
            JavaVMOption option = new JavaVMOption { optionString = Marshal.StringToHGlobalAnsi("-Djava.class.path=" + Classes) };
            JavaVMInitArgs args = new JavaVMInitArgs { version = 0x00010008, nOptions = 1, options = &option };
            void** created;
            void* env;
            // Creating the VM also attaches this thread, but that env is dropped and Env attaches
            // again on demand. A process can host only one VM, which is why vm is a static set
            // once.
            Assert(create(&created, &env, &args) == 0, "JNI_CreateJavaVM failed");
            // HotSpot's SIGILL/SIGBUS/SIGFPE/SIGSEGV handlers chain to the CLR's, which must run on its alternate stack (SA_ONSTACK in glibc's 152-byte sigaction, sa_flags at 136).
            var sigaction = (delegate* unmanaged<int, byte*, byte*, int>)NativeLibrary.GetExport(NativeLibrary.Load("libc.so.6"), "sigaction");
            byte* action = stackalloc byte[152];
            foreach (int signal in new[] { 4, 7, 8, 11 })
            {
                // The current action after VM creation is HotSpot's. Only the flag is added; the
                // handler and mask are written back unchanged.
                Assert(sigaction(signal, null, action) == 0, "sigaction failed");
                *(int*)(action + 136) |= 0x08000000;
                Assert(sigaction(signal, action, null) == 0, "sigaction failed");
            }
            return created;
        }

        public static string Run(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert(process.ExitCode == 0, file + " failed: " + error);
            // Returned untrimmed, so callers such as JdkHome trim the trailing newline themselves.
            return output;
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}

namespace Tests
{
    /// <summary>
    /// Runs a Java program the way the reporting server does: a JVM that loads libPowershellData.so
    /// and calls PSNativeHandler's native methods. Rows and errors come back as printed lines.
    /// </summary>
    public static class JavaJob
    {
        /// <summary>
        /// BODY is replaced textually, and its statements can use creds, errors, listener, ps, ews,
        /// uri and snapIn. Rows print through a TreeMap, so columns appear in sorted key order and
        /// tests can compare exact text. Errors print only after BODY has finished.
        /// </summary>
        private const string Template = """
            import com.welrerel.erp.server.datacollection.*;
            import com.welrerel.erp.server.datacollection.powershell.PSNativeHandler;
            import com.welrerel.erp.server.datacollection.Ews.EwsNativeHandler;
            import java.util.*;

            public class Job {
                public static void main(String[] args) {
                    Properties creds = new Properties();
                    creds.setProperty("userName", "admin");
                    creds.setProperty("password", "secret");
                    creds.setProperty("domainName", "CONTOSO");
                    NativeException errors = new NativeException();
                    NativeListener listener = row -> System.out.println("row " + new TreeMap<Object, Object>(row));
                    PSNativeHandler ps = new PSNativeHandler();
                    EwsNativeHandler ews = new EwsNativeHandler();
                    String uri = "http://EX01/powershell?serializationLevel=Full";
                    String snapIn = "Microsoft.Exchange.Management.PowerShell.Admin";
                    BODY
                    for (String[] e : errors.getErrList()) System.out.println("error " + String.join("|", e));
                }
            }
            """;

        public static string Run(string body)
        {
            string source = Path.Combine(Path.GetTempPath(), "psdata-job-" + Guid.NewGuid().ToString("N"), "Job.java");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllText(source, Template.Replace("BODY", body));
            // AppContext.BaseDirectory ends in <configuration>/<framework>/, so its parent's name
            // is the configuration, e.g. Debug. The native library is then looked up under
            // bin/<configuration>/net10.0.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string libDir = Path.Combine(StandIn.Root, "bin", configuration, "net10.0");
            // Runs Job.java in single-file source mode, so no separate compile is needed. An
            // uncaught Java exception gives a nonzero exit, and Jvm.Run throws with the stack
            // trace.
            return Jvm.Run("java", "-Djava.library.path=" + libDir, "-cp", Jvm.Classes, source);
        }
    }
}
