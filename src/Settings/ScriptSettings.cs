/*
 * Holds the settings profile for a script activity: the script class name, whether it is an
 * error-handler script, and a list of name/value properties. When running in the designer, it
 * keeps the matching script document in the scripting project in step with the name. The profile
 * round-trips through XML via SaveToXml and LoadFromXml, with each property serialized by
 * ActivityScriptProperty and encrypted values written as ciphertext. StoreItems captures the
 * script's source text alongside the profile, UpdateFromStored puts that text back into the
 * project according to a RulePasteLogic choice, and UnStoreItems drops it.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CEScripting.Models;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CEActScripting.Settings;

/// <summary>
/// Stores the settings profile information for a script activity
/// </summary>
[Serializable()]
public class ScriptSettings : SettingsProfile, IScriptObject
{
    /// <summary>
    /// These are the folder for normal activity scripts and the template document new ones are
    /// created from; the Error pair below plays the same role for error scripts.
    /// </summary>
    public const string FolderName = "Activities";
    public const string DefaultName = "SampleActivity";

    public const string FolderNameError = "Error";
    public const string DefaultNameError = "SampleActivityError";

    public ScriptSettings() : base()
    {
        Properties = new List<ActivityScriptProperty>();
    }

    /// <summary>
    /// Is true only during LoadFromXml, so assigning Name while loading does not create a default
    /// script document.
    /// </summary>
    private bool isLoading = false;
    public override string Name
    {
        get
        {
            return base.Name;
        }

        set
        {
            // In the designer with no stored script, a name that is not a valid class name is
            // silently ignored and the old name is kept; elsewhere, or when StoredScript is set,
            // any name is accepted unchecked.
            if (Global.ExecutingAssembly == ExecutingAssembly.CEClientDesigner && StoredScript == null)
            {
                if (CEScripting.Scripting.IsValidClassName(value))
                {

                    // Renaming an existing profile renames its script document, while assigning
                    // the same name again does nothing.
                    if (!string.IsNullOrEmpty(base.Name) && !base.Name.Equals(value))
                    {
                        CEScripting.Scripting.UpdateDocumentName(base.Name, value);
                    }

                    // Only the first name given to a fresh, non-loading profile creates a script
                    // document from the template, so IsError must already be set to pick the Error
                    // folder.
                    if (base.Name == null && !isLoading)
                    {
                        if (IsError == false)
                        {
                            CEScripting.Scripting.AddDocumentDefault(value, FolderName, DefaultName);
                        }
                        else
                        {
                            CEScripting.Scripting.AddDocumentDefault(value, FolderNameError, DefaultNameError);
                        }
                    }

                    base.Name = value;
                }
            }
            else
            {
                base.Name = value;
            }
        }
    }

    public bool IsError { get; set; }

    public List<ActivityScriptProperty> Properties { get; set; }

    /// <summary>
    /// Is write-only and sets the name without touching script documents, ignoring names that are
    /// invalid or already used by an existing class.
    /// </summary>
    public string NameNoScriptUpdate
    {
        set
        {
            if (CEScripting.Scripting.IsValidClassName(value))
            {
                if (!CEScripting.Scripting.ClassNameExists(value))
                {
                    base.Name = value;
                }
            }
        }
    }

    /// <summary>
    /// Writes the base fields, then IsError, then a Properties element with one
    /// ActivityScriptProperty child each, which is the layout LoadFromXml reads back.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xmlElement = xml.CreateElement(this.GetType().FullName);
        xmlElement = SaveBaseToXml(xml, xmlElement);

        XmlElement xnProc = null;

        xnProc = xml.CreateElement("IsError");
        xnProc.InnerText = IsError.ToString();
        xmlElement.AppendChild(xnProc);

        var properties = xml.CreateNode(XmlNodeType.Element, "Properties", "");
        xmlElement.AppendChild(properties);

        foreach (var prop in Properties)
        {
            properties.AppendChild(prop.SaveToXml(xml));
        }

        return xmlElement;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Stays true for the whole load so any Name assignment during it skips creating a default
        // script document.
        isLoading = true;
        LoadBaseToXml(xnMain);
        IsError = SettingsLoader.LoadBoolean(xnMain, "IsError", optional);
        var xnProps = xnMain.SelectNodes("Properties/ActivityScriptProperty");

        // Clearing first makes loading replace the existing properties instead of appending to
        // them.
        Properties.Clear();

        foreach (XmlNode xnProp in xnProps)
        {
            var sp = new ActivityScriptProperty();
            Properties.Add(sp.LoadFromXml(xnProp, optional));
        }

        isLoading = false;
        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var results = base.Validate();

        if (Global.ExecutingAssembly == ExecutingAssembly.CEClientDesigner)
        {
            // Only the designer checks that a class with this name exists, and a missing one is
            // reported as Critical.
            if (!CEScripting.Scripting.ClassNameExists(this.Name))
            {
                results.Add(new ValidateResult("Script activity profile has no matching script attached. Please open the script editor to create one", ValidateResult.Weights.Critical));
            }
        }

        return results;
    }

    public string? StoredScript { get; set; }

    public override void StoreItems()
    {
        // Captures the script's current source from the folder chosen by IsError.
        StoredScript = CEScripting.Scripting.DocumentLoadAndGetText(Name, IsError ? FolderNameError : FolderName, "", true, true);
    }

    public override void UnStoreItems()
    {
        StoredScript = null;
    }

    /// <summary>
    /// KeepBoth and KeepBothOverWrite both add the stored text as a document and differ only in the
    /// flag passed, Overwrite replaces the existing document, and any other value does nothing.
    /// </summary>
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        switch (logic)
        {
            case RulePasteLogic.KeepBoth:
                CEScripting.Scripting.AddDocument(IsError ? FolderNameError : FolderName, Name, StoredScript, false, true);
                break;

            case RulePasteLogic.KeepBothOverWrite:
                CEScripting.Scripting.AddDocument(IsError ? FolderNameError : FolderName, Name, StoredScript, true, true);
                break;

            case RulePasteLogic.Overwrite:
                CEScripting.Scripting.OverwriteDocument(IsError ? FolderNameError : FolderName, Name, StoredScript);
                break;
        }
    }
}

[Serializable()]
public class ActivityScriptProperty
{
    public string Name { get; set; }
    public string Value { get; set; }
    /// <summary>
    /// Reading an encrypted property yields a fixed mask instead of the value, and writes are
    /// ignored while Encrypt is true, so the mask can never overwrite the real value.
    /// </summary>
    public string ValueGet
    {
        get
        {
            return Encrypt ? "********" : Value;
        }
        set
        {
            if (!Encrypt)
            {
                Value = value;
            }
        }
    }
    public bool Encrypt { get; set; }

    /// <summary>
    /// Save the members of the class to xml
    /// </summary>
    public XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xmlElement = xml.CreateElement("ActivityScriptProperty");

        XmlElement xnProc = null;

        xnProc = xml.CreateElement("Name");
        xnProc.InnerText = Name;
        xmlElement.AppendChild(xnProc);

        // Encrypted values go under the same Value element as ciphertext, and the Encrypt element
        // written after tells the loader to decrypt.
        if (Encrypt)
        {
            xnProc = xml.CreateElement("Value");
            string pass = PasswordEncryptor.GenerateAPassKey("<PASS_KEY>");
            var encrypted = PasswordEncryptor.Encrypt(Value, pass);
            xnProc.InnerText = encrypted.ToString();
            xmlElement.AppendChild(xnProc);
        }
        else
        {
            xnProc = xml.CreateElement("Value");
            xnProc.InnerText = Value;
            xmlElement.AppendChild(xnProc);
        }

        xnProc = xml.CreateElement("Encrypt");
        xnProc.InnerText = Encrypt.ToString();
        xmlElement.AppendChild(xnProc);

        return xmlElement;
    }

    /// <summary>
    /// Load the member values from an xml element
    /// </summary>
    public ActivityScriptProperty LoadFromXml(XmlNode xnMain, bool optional)
    {
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        Value = SettingsLoader.LoadString(xnMain, "Value", optional);
        Encrypt = SettingsLoader.LoadBoolean(xnMain, "Encrypt", optional);
        Value = SettingsLoader.LoadString(xnMain, "Value", optional);

        // The value is decrypted only when Encrypt is true and the stored text is non-empty, so an
        // empty value stays empty.
        if (!string.IsNullOrEmpty(Value) && Encrypt)
        {
            string pass = PasswordEncryptor.GenerateAPassKey("<PASS_KEY>");
            Value = PasswordEncryptor.Decrypt(Value, pass, false);
        }

        return this;
    }

    /// <summary>
    /// Always returns an empty list.
    /// </summary>
    public List<ValidateResult> Validate()
    {
        List<ValidateResult> errors = new List<ValidateResult>();
        return errors;
    }
}
