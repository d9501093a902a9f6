/*
 * Logs each property twice, first its value filled in as text and then the same value as a path,
 * and always reports success.
 */
using CEScriptObjects;

namespace Scripts;

public class SampleActivity : ActivityScriptBase
{
    public override bool Execute(SCProcess process, Dictionary<string, string> properties)
    {
        foreach (var property in properties)
        {
            LogMsg($"{property.Key}: {GetValueAsText(property.Value)}");
            LogInfo($"{property.Key} as a path: {GetValueAsPath(property.Value)}");
        }
        return true;
    }
}
