// Stand-in for the Rhetos platform's code generation types, written from the plug-in's callers; not the
// platform itself.
using Rhetos.Dsl;
using Rhetos.Dsl.DefaultConcepts;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Rhetos.Compiler
{
    public interface IConceptCodeGenerator
    {
        void GenerateCode(IConceptInfo conceptInfo, ICodeBuilder codeBuilder);
    }

    public interface ICodeBuilder
    {
        void InsertCode(string code, string tag);
        void InsertCode<T>(string code, CsTag<T> tag, T conceptInfo) where T : IConceptInfo;
    }

    /// <summary>
    /// A named place in the generated code; each concept gets its own place, "/*TagName KeyValues*/".
    /// </summary>
    public class CsTag<T> where T : IConceptInfo
    {
        private readonly string _tagName;

        public CsTag(string tagName)
        {
            _tagName = tagName;
        }

        public static implicit operator CsTag<T>(string tagName) => new CsTag<T>(tagName);

        public string Evaluate(T conceptInfo)
        {
            return "/*" + _tagName + " " + ConceptInfoHelper.GetKeyProperties(conceptInfo) + "*/";
        }
    }

    /// <summary>
    /// Keeps the code inserted at each tag, in order of insertion.
    /// </summary>
    public class CodeBuilder : ICodeBuilder
    {
        private readonly Dictionary<string, StringBuilder> _code = new Dictionary<string, StringBuilder>();

        public void InsertCode(string code, string tag)
        {
            if (!_code.TryGetValue(tag, out var inserted))
                _code.Add(tag, inserted = new StringBuilder());
            inserted.Append(code);
        }

        public void InsertCode<T>(string code, CsTag<T> tag, T conceptInfo) where T : IConceptInfo
        {
            InsertCode(code, tag.Evaluate(conceptInfo));
        }

        /// <summary>
        /// Puts the code of each tag found in the text before the tag, rendering that code the same way.
        /// </summary>
        public string Render(string text)
        {
            return Regex.Replace(text, @"/\*.*?\*/", tag => _code.TryGetValue(tag.Value, out var code) ? Render(code.ToString()) + tag.Value : tag.Value);
        }
    }
}

namespace Rhetos.Extensibility
{
    public static class MefProvider
    {
        public const string Implements = "Implements";
        public const string DependsOn = "DependsOn";
    }
}

namespace Rhetos.Dom.DefaultConcepts
{
    using Rhetos.Compiler;

    public static class DomInitializationCodeGenerator
    {
        public const string CommonNamespaceMembers = "/*CommonNamespaceMembers*/";
        public const string CommonAutofacConfigurationMembers = "/*CommonAutofacConfigurationMembers*/";
    }

    public static class RepositoryHelper
    {
        public static readonly CsTag<DataStructureInfo> RepositoryMembers = "RepositoryMembers";
    }

    public static class WritableOrmDataStructureCodeGenerator
    {
        public static readonly CsTag<DataStructureInfo> OldDataLoadedTag = "OldDataLoaded";
        public static readonly CsTag<DataStructureInfo> OnSaveTag1 = "OnSaveTag1";
    }

    public static class PropertyHelper
    {
        /// <summary>
        /// Attributes of the generated property.
        /// </summary>
        public static readonly CsTag<PropertyInfo> AttributeTag = "PropertyAttribute";
    }
}
