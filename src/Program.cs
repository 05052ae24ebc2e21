using System;
using System.Diagnostics;
using Microsoft.Web.Administration;

namespace IISPoolReg
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments or with extra arguments, the program waits for Enter and exits
            // without touching IIS.
            if (args.Length != 1)
            {
                Console.WriteLine("Please run this program with application pool as parameter argument");
                Console.ReadLine();
            }
            else
            {
                string applicationPoolName = args[0];
                Console.WriteLine("=== Welnoren EDC Web Service Configuration ===");
                Console.WriteLine("=== For IIS 7 on 64 Bit Windows ===");
                Console.WriteLine("");

                try
                {
                    // Queue length 1000, a 20-minute idle timeout, no private-memory recycling
                    // limit (0 keeps the default) and a restart every 29 * 60 minutes, which is
                    // 1740 minutes or 29 hours.
                    CreateApplicationPool(applicationPoolName,  ProcessModelIdentityType.ApplicationPoolIdentity, "", "", "v2.0", true, true, ManagedPipelineMode.Classic, 1000, new TimeSpan(0, 20, 0), 0, new TimeSpan(0, 29 * 60, 0));
                    Console.WriteLine("32 Bit Classic Pipeline Application Pool Created...");
                    Console.WriteLine("");
                }
                catch(Exception ex)
                {
                    // Reusing an existing pool relies on the thrown message containing "duplicate"
                    // in any case. Any other failure ends the run here, and the browser is never
                    // opened.
                    if (ex.Message.ToUpper().IndexOf("DUPLICATE") < 0)
                    {
                        Console.WriteLine("Create Application Pool '" + applicationPoolName + "' Failed: " + ex.Message );
                        Console.WriteLine("");
                        Console.WriteLine("Failure");
                        Console.ReadLine();
                        return;
                    }
                    else
                    {
                        Console.WriteLine("32 Bit Classic Pipeline Application Pool Found...");
                        Console.WriteLine("");
                    }
                }

                try
                {
                    AssociateApplicationPool(applicationPoolName, "Default Web Site", "WelnorenEDC");
                    Console.WriteLine("Application 'WelnorenEDC' Now Associated with a 32 Bit Application Pool");
                    Console.WriteLine("");
                    Console.WriteLine("Success!");
                }
                catch(Exception ex)
                {
                    // Write with no newline, followed by the empty WriteLine, ends the line.
                    Console.Write("Application 'WelnorenEDC' Failed to Associate with Application Pool: " + ex.Message );
                    Console.WriteLine("");
                    Console.WriteLine("Failure");
                }

                Console.WriteLine("");
                Console.WriteLine("Press Any Key To Close This Window");
                Console.ReadLine();
                // This runs after either outcome of the association step, opening the service page
                // in the default browser even when association failed.
                System.Diagnostics.Process.Start(new ProcessStartInfo("http://localhost/WelnorenEDC/EDC.asmx") { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Creates a new application pool using the given information.  Returns an exception with the error description
        /// on failure.
        /// </summary>
        /// <param name="applicationPoolName">string - required - name to use for the new app pool</param>
        /// <param name="identityType">ProcessModelIdentityType enum - required - how to run the app pool</param>
        /// <param name="applicationPoolIdentity">string - only required when the identity type is SpecificUser - with optional password</param>
        /// <param name="password">string - required only if identitiy type is specific user</param>
        /// <param name="managedRuntimeVersion">string - optional - runtime version</param>
        /// <param name="autoStart">bool - starts app pool</param>
        /// <param name="enable32BitAppOnWin64">bool -
        /// allow 32 bit assemblies to execute</param>
        /// <param name="managedPipelineMode">ManagedPipelineMode enum - pipeline mode</param>
        /// <param name="queueLength">long - optional - if 0 uses default</param>
        /// <param name="idleTimeout">TimeSpan - optional - if TimeSpan.MinValue uses default</param>
        /// <param name="periodicRestartPrivateMemory">long - optional - if 0 uses default</param>
        /// <param name="periodicRestartTime">TimeSpan - optional - if TimeSpan.MinValue uses default</param>
        /// <returns>bool (true on success), or throws an exception with the error details</returns>
        public static bool CreateApplicationPool(string applicationPoolName, ProcessModelIdentityType identityType,
            string applicationPoolIdentity, string password, string managedRuntimeVersion, bool autoStart,
            bool enable32BitAppOnWin64, ManagedPipelineMode managedPipelineMode, long queueLength,
            TimeSpan idleTimeout, long periodicRestartPrivateMemory, TimeSpan periodicRestartTime)
        {
            try
            {
                // === Make Sure Required Values Exist ===
                if (identityType == ProcessModelIdentityType.SpecificUser)
                {
                    if (String.IsNullOrEmpty(applicationPoolName))
                        throw new ArgumentNullException("applicationPoolName", "CreateApplicationPool: applicationPoolName is null or empty.");
                    if (String.IsNullOrEmpty(applicationPoolIdentity))
                        throw new ArgumentNullException("applicationPoolIdentity", "CreateApplicationPool: applicationPoolIdentity is null or empty.");
                    if (String.IsNullOrEmpty(password))
                        throw new ArgumentNullException("password", "CreateApplicationPool: password is null or empty.");
                }
                using (ServerManager serverManager = new ServerManager())
                {
                    // Add only stages the pool in memory. Nothing is written to the IIS
                    // configuration until CommitChanges, so a throw before that leaves no partial
                    // pool.
                    ApplicationPool ap = serverManager.ApplicationPools.Add(applicationPoolName);

                    if (identityType == ProcessModelIdentityType.SpecificUser)
                    {
                        ap.ProcessModel.IdentityType =  ProcessModelIdentityType.SpecificUser;
                        ap.ProcessModel.UserName = applicationPoolIdentity;
                        ap.ProcessModel.Password = password;
                    }
                    else
                    {
                        ap.ProcessModel.IdentityType = identityType;
                    }

                    // A null or empty runtime version leaves the server's default in place instead
                    // of clearing it.
                    if (!String.IsNullOrEmpty(managedRuntimeVersion))
                        ap.ManagedRuntimeVersion = managedRuntimeVersion;

                    ap.AutoStart = autoStart;
                    ap.Enable32BitAppOnWin64 = enable32BitAppOnWin64;
                    ap.ManagedPipelineMode = managedPipelineMode;

                    // Zero or negative values keep the IIS default, and the same holds for a
                    // TimeSpan.MinValue timeout or restart time below.
                    if (queueLength > 0)
                        ap.QueueLength = queueLength;
                    if (idleTimeout != TimeSpan.MinValue)
                        ap.ProcessModel.IdleTimeout = idleTimeout;
                    if (periodicRestartPrivateMemory > 0)
                        ap.Recycling.PeriodicRestart.PrivateMemory = periodicRestartPrivateMemory;
                    if (periodicRestartTime != TimeSpan.MinValue)
                        ap.Recycling.PeriodicRestart.Time = periodicRestartTime;

                    serverManager.CommitChanges();
                }
            }
            catch (Exception e)
            {
                // The rethrow keeps the inner message as its own, so Main's duplicate check still
                // sees the text from ServerManager.
                throw new Exception(e.Message, e);
            }
            return true;
        }

        /// <summary>
        /// Associates an existing application to an existing application pool.  Returns an exception
        /// with the error detail on failure.
        /// </summary>
        /// <param name="applicationPool">string - required - application pool name</param>
        /// <param name="siteName">string - required - site this application pool exists within</param>
        /// <param name="applicationName">string - required - application name</param>
        /// <returns>bool (true on success), or throws an exception with the error details</returns>
        public static bool AssociateApplicationPool(string applicationPool, string siteName, string applicationName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                // The pool must already be committed. Main always calls CreateApplicationPool
                // first, and a fresh ServerManager here reads the saved configuration.
                ApplicationPool thePool = serverManager.ApplicationPools[applicationPool];
                if (thePool == null)
                    throw new Exception("Application Pool: " + applicationPool + " does not exist.");

                Site theSite = serverManager.Sites[siteName];
                if (theSite != null)
                {
                    bool bApplicationFound = false;
                    foreach (Microsoft.Web.Administration.Application theApp in theSite.Applications)
                    {
                        // Application paths are site-relative and start with a slash, so
                        // "WelnorenEDC" matches "/WelnorenEDC". The comparison is case-sensitive.
                        if (theApp.Path == "/" + applicationName)
                        {
                            try
                            {
                                // Only the first matching application is reassigned and committed,
                                // and the loop then stops.
                                theApp.ApplicationPoolName = applicationPool;
                                serverManager.CommitChanges();
                                bApplicationFound = true;
                                break;
                            }
                            catch(Exception e)
                            {
                                // This rethrow drops the original exception as an inner exception,
                                // so only its message survives.
                                throw new Exception("Application: " + applicationName + " cannot associate, Exception: " + e.Message );
                            }
                        }
                    }

                    if (!bApplicationFound)
                    {
                        throw new Exception("Application: " + applicationName + " was not found");
                    }

                    return true;
                }
                else
                {
                    throw new Exception("Site: " + siteName + " does not exist." );
                }
            }
        }
    }
}
