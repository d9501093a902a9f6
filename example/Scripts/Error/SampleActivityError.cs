/*
 * Logs the failed step's name, its settings name and the exception message, then each property as
 * text; it succeeds unless the error is global.
 */
using CEScriptObjects;

namespace Scripts;

public class SampleActivityError : ActivityErrorScriptBase
{
    public override bool ExecuteOnError(SCProcess process, Dictionary<string, string> properties, string activityName, string settingsName, Exception ex, bool isGlobalError)
    {
        LogInfo($"{activityName} ({settingsName}) failed: {ex.Message}");
        foreach (var property in properties)
        {
            LogMsg($"{property.Key}: {GetValueAsText(property.Value)}");
        }
        return !isGlobalError;
    }
}
