// Stand-in for the host program: does its designer's part (new, rename, paste) and its workflow
// engine's (run), one command each.
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using CEActScripting;
using CEActScripting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEScripting;

namespace Host;

/// <summary>
/// Carries the run's name=value arguments, so that FieldPopulator can look up {Field} placeholders
/// in them. Every populator call casts the IDocumentProcess it receives back to this type.
/// </summary>
public class Document(Dictionary<string, string> fields) : IDocumentProcess
{
    public Dictionary<string, string> Fields { get; } = fields;
}

// Puts a field's value in place of {Field}.
public class FieldPopulator : IFieldPopulator
{
    /// <summary>
    /// A placeholder whose name is not a key in Fields stays as written. With Customer=Acme,
    /// "out/{Customer}/{Missing}" becomes "out/Acme/{Missing}". Passing any other kind of
    /// IDocumentProcess makes the cast throw.
    /// </summary>
    public string ConvertText(string text, IDocumentProcess docProcess) =>
        Regex.Replace(text, @"\{(\w+)\}", m => ((Document)docProcess).Fields.GetValueOrDefault(m.Groups[1].Value, m.Value));

    /// <summary>
    /// The filled-in text is resolved against the current directory, so a relative result such as
    /// out/Acme/42.pdf comes back as an absolute path.
    /// </summary>
    public string ConvertPath(string text, IDocumentProcess docProcess) => Path.GetFullPath(ConvertText(text, docProcess));
}

public class ProgressPrinter : IProgress<ProgressMessage>
{
    public void Report(ProgressMessage message) => Console.WriteLine($"{message.Type}: {message.Message}");
}

/// <summary>
/// Tells the error handler which step failed. Run passes the profile's file name as Name and the
/// profile's Name as SettingsName.
/// </summary>
public record Step(string Name, string SettingsName) : IActivityContainer;

public static class Program
{
    // The sample scripting solution's project id, as its assembly's name holds it.
    public static readonly Guid SolutionId = new Guid("1640f86b-b8d0-49ca-b4ba-967291747a0a");

    /// <summary>
    /// Any failure, including a call with no arguments, prints only the exception's message and
    /// returns 1.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            if (args[0] == "run")
            {
                // Each argument holding '=' becomes a field and is split at its first '=' only, so
                // "a=b=c" gives key a with value "b=c". A key given twice makes ToDictionary
                // throw.
                var fields = args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
                // The plain arguments after "run" are the profile path and an optional
                // error-profile path. With no profile path, profiles[0] throws and Main returns 1.
                var profiles = args.Skip(1).Where(a => !a.Contains('=')).ToArray();
                Console.WriteLine(Run(profiles[0], profiles.ElementAtOrDefault(1), fields, new ProgressPrinter()));
                return 0;
            }

            var folder = Directory.GetCurrentDirectory();
            // In designer mode, setting a profile's Name also creates or renames its script in the
            // solution folder. In the default engine mode the name is only stored, as
            // DesignerTests shows.
            Global.ExecutingAssembly = ExecutingAssembly.CEClientDesigner;
            Scripting.SolutionFolder = folder;
            ScriptSettings settings;
            switch (args[0])
            {
                case "new":
                    // IsError is set before Name, which picks the template by it.
                    settings = new ScriptSettings { ProjectId = SolutionId, IsError = args.ElementAtOrDefault(2) == "error" };
                    settings.Name = args[1];
                    // The profile file is named after the profile and written to the current
                    // directory.
                    Save(settings, args[1] + ".xml");
                    break;
                case "rename":
                    settings = Load(args[1]);
                    settings.Name = args[2];
                    // The old file is deleted before the new one is written, so a rename that
                    // keeps the same file name still leaves the file in place.
                    File.Delete(args[1]);
                    Save(settings, settings.Name + ".xml");
                    break;
                case "paste":
                    // The copied profile is loaded and its script stored while the solution folder
                    // points at the copy's folder. The folder is then set back, so the paste
                    // writes into the current solution.
                    Scripting.SolutionFolder = Path.GetDirectoryName(Path.GetFullPath(args[1]));
                    settings = Load(args[1]);
                    settings.StoreItems();
                    Scripting.SolutionFolder = folder;
                    if (args.Length > 3)
                    {
                        // An optional fourth argument renames the pasted profile without touching
                        // any script. UpdateFromStored then writes the stored script under that
                        // name.
                        settings.NameNoScriptUpdate = args[3];
                    }
                    // args[2] must be the exact name of a RulePasteLogic member, such as KeepBoth;
                    // any other text makes Enum.Parse throw.
                    settings.UpdateFromStored(Enum.Parse<RulePasteLogic>(args[2]));
                    settings.UnStoreItems();
                    Save(settings, settings.Name + ".xml");
                    break;
                default:
                    throw new ArgumentException($"Unknown command {args[0]}: use run, new, rename or paste");
            }

            // Validation results, such as a Critical result for a profile without a script, are
            // printed but do not change the exit code.
            foreach (var result in settings.Validate())
            {
                Console.WriteLine($"{result.Weight}: {result.Message}");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // The workflow engine's part: one Script step, and its error handler when the step throws.
    public static bool Run(string profile, string errorProfile, Dictionary<string, string> fields, IProgress<ProgressMessage> progress)
    {
        var settings = Load(profile);
        // The scripting assembly must be loaded before Execute runs. Otherwise Execute fails with
        // "Scripting assembly was not loaded", as ScriptTests expects.
        LoadScripts(settings.ProjectId);
        var document = new Document(fields);
        var populator = new FieldPopulator();
        // Every message is reported with process id 1. The using statement disposes the script
        // after either branch returns.
        using var script = new Script(progress, 1, CancellationToken.None);
        try
        {
            return script.Execute(document, settings, populator);
        }
        catch (Exception ex) when (errorProfile != null)
        {
            // This branch runs only when an error profile was given; without one the exception
            // propagates to the caller. The handler's result becomes Run's result, and
            // isGlobalError is passed as false.
            return script.ExecuteError(document, Load(errorProfile), new Step(Path.GetFileName(profile), settings.Name), ex, false, populator);
        }
    }

    // Loads the scripting assembly whose file name holds the project id from the host's folder.
    public static void LoadScripts(Guid projectId)
    {
        // Every DLL in the host's folder whose file name contains the id is loaded. When none
        // matches, nothing is loaded and Execute later fails.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, $"*{projectId}*.dll"))
        {
            Assembly.LoadFrom(file);
        }
    }

    public static ScriptSettings Load(string path)
    {
        var xml = new XmlDocument();
        xml.Load(path);
        return (ScriptSettings)new ScriptSettings().LoadFromXml(xml.DocumentElement, false);
    }

    public static void Save(ScriptSettings settings, string path)
    {
        var xml = new XmlDocument();
        // The element that SaveToXml returns becomes the document's root, which Load later hands
        // to LoadFromXml.
        xml.AppendChild(settings.SaveToXml(xml));
        xml.Save(path);
    }
}
