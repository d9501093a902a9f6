// Stand-in for the host product's CEScripting assembly: a scripting solution kept as a folder of
// script documents, each <folder>/<Name>.cs declaring a class of the same name.
using System.Text.RegularExpressions;
using Microsoft.CSharp;

namespace CEScripting.Models
{
    public interface IScriptObject { }
}

namespace CEScripting
{
    public static class Scripting
    {
        // The solution's folder; the host sets it.
        public static string SolutionFolder { get; set; } = Directory.GetCurrentDirectory();

        static readonly Regex ClassDeclaration = new Regex(@"(?<=\bclass\s+)\w+");

        // A document is found by its name in any folder of the solution.
        static string Find(string name) => Directory.GetFiles(SolutionFolder, name + ".cs", SearchOption.AllDirectories).FirstOrDefault();

        static string PathOf(string name, string folder) => Find(name) ?? Path.Combine(SolutionFolder, folder, name + ".cs");

        static void Write(string path, string text, string name) => File.WriteAllText(path, ClassDeclaration.Replace(text, name, 1));

        public static bool IsValidClassName(string name) => new CSharpCodeProvider().IsValidIdentifier(name);

        public static bool ClassNameExists(string name) => Find(name) != null;

        public static void UpdateDocumentName(string oldName, string newName)
        {
            var path = Find(oldName);
            if (path != null)
            {
                Write(Path.Combine(Path.GetDirectoryName(path), newName + ".cs"), File.ReadAllText(path), newName);
                File.Delete(path);
            }
        }

        public static void AddDocumentDefault(string name, string folder, string defaultName) =>
            AddDocument(folder, name, File.ReadAllText(Path.Combine(SolutionFolder, folder, defaultName + ".cs")), false, true);

        public static string DocumentLoadAndGetText(string name, string folder, string unusedText, bool unusedFlag1, bool unusedFlag2) => File.ReadAllText(PathOf(name, folder));

        public static void AddDocument(string folder, string name, string text, bool overwrite, bool unusedFlag)
        {
            if (overwrite || !ClassNameExists(name))
            {
                Write(PathOf(name, folder), text, name);
            }
        }

        public static void OverwriteDocument(string folder, string name, string text) => File.WriteAllText(PathOf(name, folder), text);
    }
}
