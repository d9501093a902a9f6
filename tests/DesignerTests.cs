/*
 * Tests how ScriptSettings behaves in designer mode when profiles are named, renamed, pasted and
 * validated, by checking the script documents each action creates, replaces or looks for. The
 * constructor copies the sample scripts into a new temporary folder, then points the static
 * Scripting.SolutionFolder at that copy and switches Global to the designer. Dispose switches back
 * to the engine and deletes the folder. Because this state is static, the tests depend on parallel
 * test runs being turned off for the whole assembly.
 */
using CEActScripting.Settings;
using CECommon;
using CECommon.Settings;
using CEScripting;
using Xunit;

namespace Tests;

// Each test works in the designer on a temporary copy of the sample scripting solution.
public class DesignerTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public DesignerTests()
    {
        // Each sample script folder is copied into a subfolder of the same name, so the scripts
        // are found at the relative paths the tests read.
        foreach (var sub in new[] { ScriptSettings.FolderName, ScriptSettings.FolderNameError })
        {
            Directory.CreateDirectory(Path.Combine(folder, sub));
            foreach (var file in Directory.GetFiles(ScriptTests.Sample(sub)))
            {
                File.Copy(file, Path.Combine(folder, sub, Path.GetFileName(file)));
            }
        }
        Scripting.SolutionFolder = folder;
        Global.ExecutingAssembly = ExecutingAssembly.CEClientDesigner;
    }

    public void Dispose()
    {
        Global.ExecutingAssembly = ExecutingAssembly.CEEngine;
        Directory.Delete(folder, true);
    }

    string Text(string document) => File.ReadAllText(Path.Combine(folder, document));

    /// <summary>
    /// IsError is assigned before Name in the initializer, because naming is what creates the
    /// script.
    /// </summary>
    static ScriptSettings Named(string name, bool isError = false) => new ScriptSettings { IsError = isError, Name = name };

    [Fact]
    public void Naming_a_new_profile_creates_its_script_from_the_template()
    {
        Assert.Equal("Step1", Named("Step1").Name);
        Named("OnFail", true);
        Assert.Contains("public class Step1 : ActivityScriptBase", Text("Activities/Step1.cs"));
        Assert.Contains("public class OnFail : ActivityErrorScriptBase", Text("Error/OnFail.cs"));
    }

    [Fact]
    public void A_name_is_only_stored_outside_the_designer_and_an_invalid_one_is_ignored_in_it()
    {
        // "2nd" is not a valid class name, so in the designer it is not stored and Name stays
        // null. Under the engine the same name is stored as given, and naming Step1 creates no
        // script, so SampleActivity.cs remains the only file.
        Assert.Null(Named("2nd").Name);
        Global.ExecutingAssembly = ExecutingAssembly.CEEngine;
        Assert.Equal("2nd", Named("2nd").Name);
        Named("Step1");
        Assert.Equal(["SampleActivity.cs"], Directory.GetFiles(Path.Combine(folder, "Activities")).Select(Path.GetFileName));
    }

    [Fact]
    public void Renaming_a_loaded_profile_renames_its_script()
    {
        // After a save-and-load round trip, changing Name must still move the script to the new
        // name.
        var settings = (ScriptSettings)new ScriptSettings().LoadFromXml(Named("Step1").SaveToXml(new()), false);
        settings.Name = "Step2";
        Assert.False(File.Exists(Path.Combine(folder, "Activities/Step1.cs")));
        Assert.Contains("public class Step2 : ActivityScriptBase", Text("Activities/Step2.cs"));
    }

    [Fact]
    public void Validation_reports_a_profile_without_a_script()
    {
        var settings = Named("Step1");
        Assert.Empty(settings.Validate());
        File.Delete(Path.Combine(folder, "Activities/Step1.cs"));
        // Once its script is deleted, the same profile yields exactly one result, and that result
        // is Critical.
        Assert.Equal(ValidateResult.Weights.Critical, Assert.Single(settings.Validate()).Weight);
    }

    [Fact]
    public void Pasting_a_profile_adds_its_script_under_a_new_name()
    {
        var settings = Named("Step1");
        File.AppendAllText(Path.Combine(folder, "Activities/Step1.cs"), "// copied");
        settings.StoreItems();
        // A class named SampleActivity already exists and "2nd" is invalid, so neither assignment
        // takes effect and the name stays Step1.
        settings.NameNoScriptUpdate = "SampleActivity";
        settings.NameNoScriptUpdate = "2nd";
        Assert.Equal("Step1", settings.Name);
        settings.NameNoScriptUpdate = "Step3";
        settings.UpdateFromStored(RulePasteLogic.KeepBoth);
        settings.UnStoreItems();
        Assert.Equal("Step3", settings.Name);
        // The new script is the stored text, including the appended line, with only the class name
        // changed.
        Assert.Equal(Text("Activities/Step1.cs").Replace("class Step1", "class Step3"), Text("Activities/Step3.cs"));

        var error = Named("OnFail", true);
        error.StoreItems();
        error.NameNoScriptUpdate = "OnFail2";
        error.UpdateFromStored(RulePasteLogic.KeepBoth);
        Assert.Contains("public class OnFail2 : ActivityErrorScriptBase", Text("Error/OnFail2.cs"));
    }

    [Theory]
    [InlineData(RulePasteLogic.KeepBoth, "public class Step1 : ActivityScriptBase")]
    [InlineData(RulePasteLogic.KeepBothOverWrite, "public class Step1 { }")]
    [InlineData(RulePasteLogic.Overwrite, "public class Other { }")]
    public void Pasting_over_an_existing_script_follows_the_paste_logic(RulePasteLogic logic, string expected)
    {
        var settings = Named("Step1");
        // The stored text is set directly rather than through StoreItems, while Step1.cs already
        // exists. KeepBoth keeps the template, KeepBothOverWrite writes the stored text with its
        // class renamed to Step1, and Overwrite writes the stored text unchanged.
        settings.StoredScript = "public class Other { }";
        settings.UpdateFromStored(logic);
        Assert.Contains(expected, Text("Activities/Step1.cs"));
    }
}
