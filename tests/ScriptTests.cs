/*
 * Runs sample profiles through Program.Run and Script, collecting every progress message in
 * Messages so that each test can compare the exact list. Other tests check how ScriptSettings and
 * ActivityScriptProperty save, load and mask their values. Sample paths are worked out from this
 * source file's location at compile time. The assembly attribute turns off parallel runs, because
 * the solution folder and Global are static and DesignerTests changes them.
 */
using System.Runtime.CompilerServices;
using System.Xml;
using CEActScripting;
using CEActScripting.Settings;
using CECommon.Structures;
using Host;
using Xunit;

// The scripting solution's folder and Global are static: these tests must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class Messages : List<ProgressMessage>, IProgress<ProgressMessage>
{
    public void Report(ProgressMessage value) => Add(value);
}

public class ScriptTests
{
    /// <summary>
    /// CallerFilePath supplies this file's path at compile time, so the samples are found under
    /// ../example/Scripts next to the test sources, whatever the working directory.
    /// </summary>
    public static string Sample(string path, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "..", "example", "Scripts", path);

    static bool Execute(ScriptSettings settings, Messages messages)
    {
        Program.LoadScripts(Program.SolutionId);
        // The document's field set is empty, so no placeholder in the properties gets filled.
        return new Script(messages, 1, default).Execute(new Document(new()), settings, new FieldPopulator());
    }

    [Fact]
    public void Runs_an_activity_script_from_a_saved_profile()
    {
        var messages = new Messages();
        Assert.True(Program.Run(Sample("SampleActivity.xml"), null, new() { ["Customer"] = "Acme", ["Invoice"] = "42" }, messages));
        // The expected types show that LogMsg reports as Normal and LogInfo as Error. The path
        // form is resolved against the test's current directory.
        Assert.Equal(new[]
        {
            new ProgressMessage("Output: out/Acme/42.pdf", 1, ProgressTypes.Normal),
            new ProgressMessage($"Output as a path: {Path.GetFullPath("out/Acme/42.pdf")}", 1, ProgressTypes.Error),
            new ProgressMessage("Password: secret for Acme", 1, ProgressTypes.Normal),
            new ProgressMessage($"Password as a path: {Path.GetFullPath("secret for Acme")}", 1, ProgressTypes.Error),
        }, messages);
    }

    [Fact]
    public void Runs_the_error_script_when_the_activity_throws()
    {
        var messages = new Messages();
        // NoScript.xml names a class the solution lacks, so Execute throws and the error profile
        // runs. Run returns true because the handler is told the error is not global.
        Assert.True(Program.Run(Sample("NoScript.xml"), Sample("SampleActivityError.xml"), new() { ["Customer"] = "Acme" }, messages));
        Assert.Equal(new[]
        {
            new ProgressMessage("NoScript.xml (NoScript) failed: Script activity NoScript has no corresponding class in scripting solution", 1, ProgressTypes.Error),
            new ProgressMessage("Notify: admin of Acme", 1, ProgressTypes.Normal),
        }, messages);
    }

    [Fact]
    public void A_step_fails_before_its_script_runs()
    {
        var messages = new Messages();
        var unloaded = new ScriptSettings { ProjectId = Guid.NewGuid(), Name = "SampleActivity" };
        // Each case fails inside Execute before any script logs: an unknown project id finds no
        // loaded assembly, an unknown name finds no class, and a repeated property name is
        // expected to throw ArgumentException.
        Assert.Equal("Scripting assembly was not loaded", Assert.Throws<Exception>(() => Execute(unloaded, messages)).Message);
        var noClass = new ScriptSettings { ProjectId = Program.SolutionId, Name = "Missing" };
        Assert.Contains("no corresponding class", Assert.Throws<Exception>(() => Execute(noClass, messages)).Message);
        var twice = new ScriptSettings { ProjectId = Program.SolutionId, Name = "SampleActivity" };
        twice.Properties.Add(new ActivityScriptProperty { Name = "A", Value = "1" });
        twice.Properties.Add(new ActivityScriptProperty { Name = "A", Value = "2" });
        Assert.Throws<ArgumentException>(() => Execute(twice, messages));
        Assert.Empty(messages);
    }

    [Fact]
    public void The_class_is_matched_to_the_name_ignoring_case()
    {
        Assert.True(Execute(new ScriptSettings { ProjectId = Program.SolutionId, Name = "sampleACTIVITY" }, new Messages()));
    }

    [Fact]
    public void A_profile_saves_and_loads_as_xml_with_its_secret_encrypted()
    {
        var settings = new ScriptSettings { ProjectId = Guid.NewGuid(), Name = "Step", IsError = true };
        settings.Properties.Add(new ActivityScriptProperty { Name = "Plain", Value = "open" });
        settings.Properties.Add(new ActivityScriptProperty { Name = "Secret", Value = "hidden", Encrypt = true });
        var xml = settings.SaveToXml(new XmlDocument());
        Assert.DoesNotContain("hidden", xml.OuterXml);
        // The encrypted value must not appear in the saved XML. After loading, Value holds the
        // plain text again, while ValueGet shows the mask only for the encrypted property.
        var loaded = (ScriptSettings)new ScriptSettings().LoadFromXml(xml, false);
        Assert.Equal((settings.Name, settings.ProjectId, true), (loaded.Name, loaded.ProjectId, loaded.IsError));
        Assert.Equal(["Plain=open=open", "Secret=hidden=********"], loaded.Properties.Select(p => $"{p.Name}={p.Value}={p.ValueGet}"));
    }

    [Fact]
    public void An_encrypted_value_keeps_its_value_behind_the_mask()
    {
        var property = new ActivityScriptProperty { Value = "plain" };
        property.ValueGet = "typed";
        property.Encrypt = true;
        // Writing the mask back through ValueGet leaves Value as it was last typed.
        property.ValueGet = "********";
        Assert.Equal("typed", property.Value);
        var xml = new XmlDocument();
        xml.LoadXml("<ActivityScriptProperty><Name>Secret</Name><Value/><Encrypt>True</Encrypt></ActivityScriptProperty>");
        // An empty Value element loads as an empty string, even with Encrypt set.
        Assert.Equal("", property.LoadFromXml(xml.DocumentElement, false).Value);
    }
}
