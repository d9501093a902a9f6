// Stand-in for the host product's CECommon assembly: only the types and members that src/ uses.
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CECommon.Interfaces;
using CECommon.Settings;

namespace CECommon
{
    public enum ExecutingAssembly { CEEngine, CEClientDesigner }

    public static class Global
    {
        // The host sets this at start to say which of its programs is running.
        public static ExecutingAssembly ExecutingAssembly { get; set; } = ExecutingAssembly.CEEngine;
    }

    public static class PasswordEncryptor
    {
        public static string GenerateAPassKey(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        public static string Encrypt(string plain, string passKey)
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(passKey);
            return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV)]);
        }

        public static string Decrypt(string encrypted, string passKey, bool unusedFlag)
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(passKey);
            var data = Convert.FromBase64String(encrypted);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}

namespace CECommon.Interfaces
{
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
        bool ExecuteError(IDocumentProcess docProcess, SettingsProfile baseSettings, IActivityContainer containerSrc, Exception ex, bool isGlobalError, IFieldPopulator pop);
    }

    // The document being processed; the host's engine hands its own in.
    public interface IDocumentProcess { }

    public interface IFieldPopulator
    {
        string ConvertPath(string text, IDocumentProcess docProcess);
        string ConvertText(string text, IDocumentProcess docProcess);
    }

    public interface IActivityContainer
    {
        string Name { get; }
        string SettingsName { get; }
    }

    public interface ISettingsObject { }
}

namespace CECommon.Structures
{
    public enum ProgressTypes { Normal, Error }

    public record ProgressMessage(string Message, int ProcessId, ProgressTypes Type);
}

namespace CECommon.Settings
{
    public abstract class SettingsProfile : ISettingsObject
    {
        public virtual string Name { get; set; }
        public Guid ProjectId { get; set; }

        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement xmlElement)
        {
            xmlElement.AppendChild(xml.CreateElement("Name")).InnerText = Name;
            xmlElement.AppendChild(xml.CreateElement("ProjectId")).InnerText = ProjectId.ToString();
            return xmlElement;
        }

        protected void LoadBaseToXml(XmlNode xnMain)
        {
            Name = SettingsLoader.LoadString(xnMain, "Name", false);
            ProjectId = Guid.Parse(SettingsLoader.LoadString(xnMain, "ProjectId", false));
        }

        public abstract XmlElement SaveToXml(XmlDocument xml);
        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
        public virtual List<ValidateResult> Validate() => new List<ValidateResult>();
        public virtual void StoreItems() { }
        public virtual void UnStoreItems() { }
        public virtual void UpdateFromStored(RulePasteLogic logic) { }
    }

    public static class SettingsLoader
    {
        public static string LoadString(XmlNode xnMain, string name, bool optional)
        {
            var xn = xnMain.SelectSingleNode(name);
            if (xn == null && !optional)
            {
                throw new XmlException($"{xnMain.Name} has no {name}");
            }
            return xn?.InnerText;
        }

        public static bool LoadBoolean(XmlNode xnMain, string name, bool optional) => LoadString(xnMain, name, optional) is string text && bool.Parse(text);
    }

    public class ValidateResult(string message, ValidateResult.Weights weight)
    {
        public enum Weights { Critical }

        public string Message { get; } = message;
        public Weights Weight { get; } = weight;
    }

    public enum RulePasteLogic { KeepBoth, KeepBothOverWrite, Overwrite }
}
