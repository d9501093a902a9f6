/*
 * Runs a user-written script activity by finding, among the assemblies already loaded into the
 * current app domain, the one whose full name contains the profile's project id, and then the
 * exported class whose name matches the profile name. Execute handles the normal path through
 * ActivityScriptBase, and ExecuteError handles the error path through ActivityErrorScriptBase.
 * Both wire the script instance to the progress reporter, process id and cancellation token
 * captured at construction. They also give it path and text conversion bound to the current
 * document process, pass the profile's properties as a name-to-value dictionary, and hand it a
 * fresh SCProcess.
 */
using System.Reflection;
using CECommon.Interfaces;
using CEScriptObjects;
using System;
using System.Linq;
using CECommon.Structures;
using CEActScripting.Settings;
using System.Threading;
using System.Collections.Generic;

namespace CEActScripting;

public class Script : IActivity, IDisposable
{
    /// <summary>
    /// Receives every message a script logs, each tagged with processId.
    /// </summary>
    IProgress<ProgressMessage> progress;
    /// <summary>
    /// Handed to every script instance this class creates.
    /// </summary>
    CancellationToken ct;
    int processId;

    public Script(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        this.progress = progress;
        this.processId = processId;
        this.ct = ct;
    }

    /// <summary>
    /// Returns whatever the script's Execute returns; exceptions from the lookup, construction or
    /// the script itself reach the caller unchanged.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, CECommon.Settings.SettingsProfile baseSettings, IFieldPopulator pop)
    {
        // The as cast yields null for any other profile type, and the next line dereferences
        // settings, so callers must pass a ScriptSettings.
        var settings = baseSettings as ScriptSettings;

        // The match is a substring test on the assembly full name, so the first loaded assembly
        // containing the project id text wins; nothing is loaded here.
        Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(settings.ProjectId.ToString()));

        if (assembly == null)
        {
            throw new Exception("Scripting assembly was not loaded");
        }

        // Names are compared case-insensitively, so a profile named sampleactivity finds a class
        // named SampleActivity.
        var type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase));

        if (type == null)
        {
            throw new Exception($"Script activity {settings.Name} has no corresponding class in scripting solution");
        }

        // The class needs a public parameterless constructor, and one not derived from
        // ActivityScriptBase fails the cast with InvalidCastException.
        ActivityScriptBase sc = (ActivityScriptBase)Activator.CreateInstance(type);

        // These lambdas close over this call's docProcess and pop, so the script resolves paths
        // and text against the current document only.
        Action<string> logMsg = (s) => { progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal)); };
        Action<string> logError = (s) => { progress.Report(new ProgressMessage(s, processId, ProgressTypes.Error)); };
        Func<string, string> getPath = (s) => { return pop.ConvertPath(s, docProcess); };
        Func<string, string> getText = (s) => { return pop.ConvertText(s, docProcess); };

        Dictionary<string, string> dict = new Dictionary<string, string>();

        // Dictionary.Add throws ArgumentException if two properties share a name.
        settings.Properties.ForEach((p) => { dict.Add(p.Name, p.Value); });

        sc.CancellationToken = ct;
        sc.LogMsg = logMsg;
        sc.LogInfo = logError;
        sc.GetValueAsPath = getPath;
        sc.GetValueAsText = getText;

        bool result = false;

        try
        {
            // A new SCProcess is built on each call and is both stored as the script's Batch and
            // passed to it.
            var scproc = new SCProcess();
            scproc.Initialize(docProcess);
            sc.Batch = scproc;
            result = sc.Execute(scproc, dict);
        }
        catch (Exception)
        {
            throw;
        }
        return result;
    }

    /// <summary>
    /// The error-path counterpart of Execute also passes the failing container's name and settings
    /// name, the exception and the global-error flag to ExecuteOnError.
    /// </summary>
    public bool ExecuteError(IDocumentProcess docProcess, CECommon.Settings.SettingsProfile baseSettings, IActivityContainer containerSrc, Exception ex, bool isGlobalError, IFieldPopulator pop)
    {
        var settings = baseSettings as ScriptSettings;

        Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(settings.ProjectId.ToString()));

        if (assembly == null)
        {
            throw new Exception("Scripting assembly was not loaded");
        }

        var type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase));

        if (type == null)
        {
            throw new Exception($"Script activity {settings.Name} has no corresponding class in scripting solution");
        }

        // Here the class must derive from ActivityErrorScriptBase, so a normal activity class with
        // the same name fails the cast.
        ActivityErrorScriptBase sc = (ActivityErrorScriptBase)Activator.CreateInstance(type);

        Action<string> logMsg = (s) => { progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal)); };
        Action<string> logError = (s) => { progress.Report(new ProgressMessage(s, processId, ProgressTypes.Error)); };
        Func<string, string> getPath = (s) => { return pop.ConvertPath(s, docProcess); };
        Func<string, string> getText = (s) => { return pop.ConvertText(s, docProcess); };

        Dictionary<string, string> dict = new Dictionary<string, string>();

        settings.Properties.ForEach((p) => { dict.Add(p.Name, p.Value); });

        sc.CancellationToken = ct;
        sc.LogMsg = logMsg;
        sc.LogInfo = logError;
        sc.GetValueAsPath = getPath;
        sc.GetValueAsText = getText;
        
        bool result = false;
        
        try
        {
            var scProc = new SCProcess();
            scProc.Initialize(docProcess);
            sc.Batch = scProc;
            result = sc.ExecuteOnError(scProc, dict, containerSrc.Name, containerSrc.SettingsName, ex, isGlobalError);
        }
        catch (Exception)
        {
            throw;
        }
        return result;
    }

    /// <summary>
    /// Holds no resources of its own.
    /// </summary>
    public void Dispose()
    {
    }
}
