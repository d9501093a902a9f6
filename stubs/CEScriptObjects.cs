// Stand-in for the host product's CEScriptObjects assembly: the bases that user scripts derive from.
using CECommon.Interfaces;

namespace CEScriptObjects;

public class SCProcess
{
    public IDocumentProcess DocumentProcess { get; private set; }

    public void Initialize(IDocumentProcess docProcess) => DocumentProcess = docProcess;
}

// What the Script activity hands every script before it runs.
public abstract class ScriptObjectBase
{
    public CancellationToken CancellationToken { get; set; }
    public Action<string> LogMsg { get; set; }
    public Action<string> LogInfo { get; set; }
    public Func<string, string> GetValueAsPath { get; set; }
    public Func<string, string> GetValueAsText { get; set; }
    public SCProcess Batch { get; set; }
}

public abstract class ActivityScriptBase : ScriptObjectBase
{
    public abstract bool Execute(SCProcess process, Dictionary<string, string> properties);
}

public abstract class ActivityErrorScriptBase : ScriptObjectBase
{
    public abstract bool ExecuteOnError(SCProcess process, Dictionary<string, string> properties, string activityName, string settingsName, Exception ex, bool isGlobalError);
}
